/*
 * Builds the signed-name-format choices from a built-in delimited string and produces file names
 * for a chosen format. CreateAll splits the string into entries and parses each into a
 * SignedNameFormatEnum value and a description. Format appends "_signed" to a document title, plus
 * a UTC timestamp for the timestamp variant.
 */
namespace DocuSign.EntityModels
{
    using System;
    using System.Collections.Generic;

    public class SignedNameFormat
    {
        public SignedNameFormatEnum Value { get; set; }

        public string Description { get; set; }
    }

    public static class SignedNameFormatManager
    {
        public static IEnumerable<SignedNameFormat> CreateAll()
        {
            // Commas separate entries and '|' splits each into an enum name and a description, so
            // neither part may contain those characters; this string yields two entries.
            var signedNameFormats = "Signed|DocuSign document subject + \"_signed\",SignedWithTimestamp|DocuSign document subject + \"_signed\" + timestamp";

            if (String.IsNullOrEmpty(signedNameFormats))
            {
                throw new Exception("Required key/value SignedNameFormats is missing from config");
            }

            var result = new List<SignedNameFormat>();

            foreach (var pair in signedNameFormats.Split(','))
            {
                var split = pair.Split('|');

                if (split.Length != 2)
                {
                    throw new Exception("Invalid value in SignedNameFormats configuration setting: " + pair);
                }

                var format = SignedNameFormatEnum.Signed;
                // Enum.TryParse here is case-sensitive; any name not defined in the enum throws
                // below.
                var parsed = Enum.TryParse<SignedNameFormatEnum>(split[0], out format);

                if (!parsed)
                {
                    throw new Exception("Invalid SignedNameFormatEnum value in config");
                }

                result.Add(new SignedNameFormat
                {
                    Value = format,
                    Description = split[1]
                });
            }

            return result;
        }

        public static string Format(SignedNameFormatEnum signedNameFormat, string documentTitle)
        {
            var now = DateTime.UtcNow;

            switch (signedNameFormat)
            {
                case SignedNameFormatEnum.Signed:
                    return (documentTitle ?? "") + "_signed";
                case SignedNameFormatEnum.SignedWithTimestamp:
                    // A null title becomes empty; the timestamp uses UTC with unpadded month and
                    // hour ("M", "H") and colon separators.
                    return (documentTitle ?? "") + "_signed" + now.ToString("yyyy-M-dd-H:mm:ss");
                default:
                    // Any other enum value returns the title unchanged, null included.
                    return documentTitle;
            }
        }
    }
}
