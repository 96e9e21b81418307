namespace la;

/// <summary>
/// Stands in for the missing table of hidden strings (resource keys, cache folder and file names,
/// defaults): each member returns its own key, which is used as the text. The catalog stand-in
/// uses the same keys as its resource and folder names.
/// </summary>
internal static class Defaults
{
    public static string Df() => nameof(Df);
    public static string DJ() => nameof(DJ);
    public static string Dj() => nameof(Dj);
    public static string DK() => nameof(DK);
    public static string Dk() => nameof(Dk);
    public static string DL() => nameof(DL);
    public static string Dl() => nameof(Dl);
    public static string DM() => nameof(DM);
    public static string Dm() => nameof(Dm);
    public static string DN() => nameof(DN);
    public static string Dn() => nameof(Dn);
    public static string DO() => nameof(DO);
    public static string Do() => nameof(Do);
    public static string DP() => nameof(DP);
    public static string Dp() => nameof(Dp);
    public static string DQ() => nameof(DQ);
    public static string Dq() => nameof(Dq);
    public static string s() => nameof(s);
    public static string T() => nameof(T);
    public static string t() => nameof(t);
    public static string r() => nameof(r);
    public static string S() => nameof(S);
    public static string Bo() => nameof(Bo);
    public static string BN() => nameof(BN);
    public static string BO() => nameof(BO);
    public static string BR() => nameof(BR);
    public static string BQ() => nameof(BQ);
    public static string Br() => nameof(Br);
    public static string Bq() => nameof(Bq);
    public static string Bp() => nameof(Bp);
    public static string BP() => nameof(BP);
    public static string Bn() => nameof(Bn);
    public static string U() => nameof(U);
    public static string PropId() => nameof(PropId);
    public static string DefaultPublisherName() => nameof(DefaultPublisherName);
    public static string JsonExtension() => nameof(JsonExtension);
    public static string E() => nameof(E);
    public static string NewId() => nameof(NewId);
    public static string Direction() => nameof(Direction);
}
