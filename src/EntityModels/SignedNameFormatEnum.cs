namespace DocuSign.EntityModels
{
    /// <summary>
    /// How a signed document is named; stored on the configuration by member name.
    /// </summary>
    public enum SignedNameFormatEnum
    {
        Signed,
        SignedWithTimestamp
    }
}
