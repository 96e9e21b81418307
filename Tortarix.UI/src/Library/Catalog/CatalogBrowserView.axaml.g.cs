#nullable enable

using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Tortarix.UI.Library.Catalog
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
    public partial class CatalogBrowserView : global::Avalonia.Controls.UserControl
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Tortarix.UI.Core.Controls.KiwiPromptInput? CatalogSearchBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Tortarix.UI.Core.Controls.KiwiToggleGroup? CategoryFilter;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.ListBox? CatalogList;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.TextBlock? CatalogDescriptionText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.TextBlock? CatalogAttributionText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.TextBlock? CatalogLicenseText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.TextBlock? CatalogSourceLink;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.TextBlock? CatalogStatusText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.ProgressBar? CatalogDownloadProgress;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        internal global::Avalonia.Controls.Button? CatalogActionButton;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var __nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            CatalogSearchBox = __nameScope?.Find<global::Tortarix.UI.Core.Controls.KiwiPromptInput>("CatalogSearchBox");
            CategoryFilter = __nameScope?.Find<global::Tortarix.UI.Core.Controls.KiwiToggleGroup>("CategoryFilter");
            CatalogList = __nameScope?.Find<global::Avalonia.Controls.ListBox>("CatalogList");
            CatalogDescriptionText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("CatalogDescriptionText");
            CatalogAttributionText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("CatalogAttributionText");
            CatalogLicenseText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("CatalogLicenseText");
            CatalogSourceLink = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("CatalogSourceLink");
            CatalogStatusText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("CatalogStatusText");
            CatalogDownloadProgress = __nameScope?.Find<global::Avalonia.Controls.ProgressBar>("CatalogDownloadProgress");
            CatalogActionButton = __nameScope?.Find<global::Avalonia.Controls.Button>("CatalogActionButton");
        }
    }
}
