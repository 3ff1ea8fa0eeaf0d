/*
 * Builds the protocol file name from an ordered list of parts. GetResultValidateProtocolFilename
 * joins their values in order, with no separators added. String and XPath parts add whatever Value
 * they already hold. DateTime and GUID parts get a new value on each call, from the current clock
 * or a new Guid, using Parameter as the format. These values are stored back into the parts, so a
 * caller can read the generated GUID afterwards, and each call can give a different name.
 */
using System;
using System.Collections.Generic;

namespace validator
{
    /// <summary>
    ///Класс для составления имени УПП из частей - строк, дат и т.п.
    /// </summary>
    public class ValidateProtocolFilename
    {
        public ValidateProtocolFilename()
        {
            ValidateProtocolFilenameParts = new List<ValidateProtocolFilenamePart>();
        }

        /// <summary>
        /// Getter-only and created in the constructor; the collection initializer below adds to
        /// this list rather than replacing it.
        /// </summary>
        public List<ValidateProtocolFilenamePart> ValidateProtocolFilenameParts
        {
            get;
        }

        /// <summary>
        /// Имя УПП по умолчанию: EVVIZO_УППО_[Дата(yyyyMMdd)]_[GUID]
        /// </summary>
        /// <returns></returns>
        public static ValidateProtocolFilename GetDefaultValidateProtocolFilename()
        {
            // With the default layout a name has the fixed prefix, an eight-digit date, an
            // underscore and a 36-character hyphenated GUID; SaveToFile adds ".xml".
            return new ValidateProtocolFilename()
            {
                ValidateProtocolFilenameParts =
                {
                    new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.String, "EVVIZO_УППО_"),
                    new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.DateTime, "yyyyMMdd"),
                    new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.String, "_"),
                    new ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType.GUID, "D")
                }
            };
        }

        public string GetResultValidateProtocolFilename()
        {
            var result = String.Empty;

            // The part's Value is appended in the loop's iterator, after the switch, so the values
            // generated below are the ones included.
            for (var i = 0; i < ValidateProtocolFilenameParts.Count; result += ValidateProtocolFilenameParts[i].Value, i++)
            {
                switch (ValidateProtocolFilenameParts[i].ValidateProtocolFilenamePartType)
                {
                    case EnumValidateProtocolFilenamePartType.String:
                        {
                            break;
                        }
                    case EnumValidateProtocolFilenamePartType.XPath:
                        {
                            break;
                        }
                    case EnumValidateProtocolFilenamePartType.DateTime:
                        {
                            // An empty Parameter falls back to yyyyMMdd; the invariant culture
                            // keeps the digits and calendar independent of the machine's locale.
                            ValidateProtocolFilenameParts[i].Value = DateTime.Now.ToString(
                                String.IsNullOrEmpty(ValidateProtocolFilenameParts[i].Parameter) ? "yyyyMMdd" : ValidateProtocolFilenameParts[i].Parameter,
                                System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        }
                    case EnumValidateProtocolFilenamePartType.GUID:
                        {
                            // Parameter is a Guid format specifier; an empty one falls back to
                            // "D", the hyphenated 36-character form.
                            ValidateProtocolFilenameParts[i].Value = Guid.NewGuid().ToString(
                                String.IsNullOrEmpty(ValidateProtocolFilenameParts[i].Parameter) ? "D" : ValidateProtocolFilenameParts[i].Parameter,
                                System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        }
                }
            }
            return result;
        }
    }

}
