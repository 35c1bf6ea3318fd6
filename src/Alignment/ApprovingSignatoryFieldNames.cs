namespace Alignment;

/// <summary>
/// Title block attribute tags of the approving signatories.
/// </summary>
public static class ApprovingSignatoryFieldNames
{
    public const string DoneBy = "DONEBY";
    public const string Checked = "CHECKED";
    public const string Approved1 = "APPROVED1";
    public const string Approved2 = "APPROVED2";
    public const string Approved3 = "APPROVED3";
    public const string NameApp1 = "NAMEAPP1";
    public const string PosApp1 = "POSAPP1";
    public const string NameRegDept = "NAMEREGDEPT";
    public const string PosRegDept = "POSREGDEPT";
    public const string CertifyBy = "CERTIFYBY";
    public const string NamePLS = "NAMEPLS";
    public const string PRCLicense = "PRCLICENSE";
    public const string Zone2 = "ZONE2";
    public const string RegionCode = "REGIONCODE";
    public const string RevisedDate = "REVISEDDATE";
}

/// <summary>
/// Values the signatory store stamps on every write.
/// </summary>
internal static class SignatoryStampValues
{
    public const string SignatoryExtensionDefaultRegionCode = "00";
    public const string SignatoryDatePattern = "yyyy-MM-dd HH:mm:ss";
}

/// <summary>
/// The drawing dictionary that holds the front-end default data.
/// </summary>
public static class FrontEndParameterLookup
{
    public const string DefaultDataDictionaryName = "DefaultData";
}

/// <summary>
/// Where the app keeps its data folder on Android.
/// </summary>
public static class SeltaNoAndroidRuntimeData
{
    public const string FolderName = "SeltaNo";
    public const string SubFolderName = "Runtime";
    public const string DataFolderName = "Data";
}
