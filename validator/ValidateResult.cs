/*
 * Holds one check's ID, description, result code and four parallel lists, where index i of each
 * list describes one error. The lists are kept by reference as passed, and SaveToFile reads them
 * by shared index.
 */
using System;
using System.Collections.Generic;

namespace validator
{
    /// <summary>
    ///Класс для определения индивидуальной проверки - тест и результат
    /// </summary>
    public class ValidateResult
    {
      
        string _id;
        string _description;
        string _status;
        List<string> _retInfo;
        List<string> _path;
        List<string> _expectedValue;
        List<string> _object;

        /// <summary>
        /// ReturnInformation may be null to mean no errors; when it is not null, the other three
        /// lists must be at least as long.
        /// </summary>
        public ValidateResult(string id, string description, string status, List<string> retInfo, List<string> nodePath, List<string> expectedValue, List<string> checkObject)
        {
            _id = id;
            _description = description;
            _status = status;
            _retInfo = retInfo;
            _path = nodePath;
            _expectedValue = expectedValue;
            _object = checkObject;
        }
        public string ID { get { return _id; } }
        public string Description { get { return _description; } }
        public string Status { get { return _status; } }
        public List<string> ReturnInformation { get { return _retInfo; } }
        public List<string> NodePath { get { return _path; } }
        public List<string> ExpectedValue { get { return _expectedValue; } }
        public List<string> Object { get { return _object; } }
    }
}
