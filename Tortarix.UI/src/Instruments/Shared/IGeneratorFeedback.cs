namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The On-screen-feedback plumbing the generator panel mixes in: toggle the busy
/// 'Starting up!' animation, show or clear the error bar, and drop generated
/// passages onto the keyboard to promote. Family-specific because each family hosts
/// them on its own chrome.
/// </summary>
internal interface IGeneratorFeedback
{
    /// <summary>The panel's view-model the hosting family's Build wires the feedback events on.</summary>
    GeneratorPanelViewModel VM { get; }

    /// <summary>Toggle the busy animation / control state.</summary>
    void SetBusy(bool busy);

    /// <summary>Clear the error bar.</summary>
    void ClearError();

    /// <summary>Show a plain error bar.</summary>
    void ShowError(string message);

    /// <summary>Show the rewrite-confirm bar: message on the left, 'Sure' / 'Oops, back up' buttons on the right.</summary>
    void ShowRewrite(string message, Action onConfirm, Action onCancel);

    /// <summary>Clear the rewrite-confirm bar.</summary>
    void HideRewriteConfirm();

    /// <summary>Show the drop targets — one per generated version.</summary>
    void ShowVariations(int count, Action<int> onPick);

    /// <summary>Clear the drop targets.</summary>
    void HideVariations();
}
