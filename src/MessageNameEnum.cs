namespace DocuSign
{
    /// <summary>
    /// Plugin message names, lower-cased as the plugins compare them.
    /// </summary>
    public static class MessageNameEnum
    {
        public const string Create = "create";
        public const string Update = "update";
        public const string Delete = "delete";
    }
}
