/*
 * One piece of a protocol file name: its type says how Value is produced, and Parameter holds the
 * fixed text or the format.
 */
using System;

namespace validator
{
    /// <summary>
    ///Класс - часть имени УПП
    /// </summary>
    public class ValidateProtocolFilenamePart
    {
        public ValidateProtocolFilenamePart()
        {
        }

        public ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType validateProtocolFilenamePartType, String parameter)
        {
            ValidateProtocolFilenamePartType = validateProtocolFilenamePartType;
            Parameter = parameter;
            // Only String parts get their text at once; other types start empty until a name is
            // built or a value is given.
            Value = validateProtocolFilenamePartType == EnumValidateProtocolFilenamePartType.String ? parameter : "";
        }

        /// <summary>
        /// Sets Value directly, for example an XPath part whose text was found elsewhere.
        /// </summary>
        public ValidateProtocolFilenamePart(EnumValidateProtocolFilenamePartType validateProtocolFilenamePartType, String parameter, String value)
        {
            ValidateProtocolFilenamePartType = validateProtocolFilenamePartType;
            Parameter = parameter;
            Value = value;
        }

        public EnumValidateProtocolFilenamePartType ValidateProtocolFilenamePartType { get; set; }

        public String Parameter { get; set; }

        public String Value { get; set; }
    }

}
