/*
 * In-memory model of a validation report. A ValidateFile holds one checked file's name, its list
 * of ValidateResults and its start and end times. A ValidateModule groups ValidateFile entries
 * under a name and derives its own time span from them. Both types are filled by calling AddResult
 * or AddFile in order, and they hand out their live lists.
 */
using System;
using System.Collections.Generic;

namespace validator
{
    public class ValidateFile
    {
        private string _name;
        private List<ValidateResults> _results;
        /// <summary>
        /// Both dates stay DateTime.MinValue until the caller sets them.
        /// </summary>
        private DateTime _dateBegin;
        private DateTime _dateEnd;

        public ValidateFile(string name)
        {
            _name = name;
            _results = new List<ValidateResults>();
        }

        public void AddResult(ValidateResults result)
        {
            _results.Add(result);
        }
        
        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so callers can add or remove results directly as well
        /// as through AddResult.
        /// </summary>
        public List<ValidateResults> Results
        {
            get
            {
                return _results;
            }
        }

        public DateTime DateBegin
        {
            get
            {
                return _dateBegin;
            }
            set
            {
                _dateBegin = value;
            }
        }

        public DateTime DateEnd
        {
            get
            {
                return _dateEnd;
            }
            set
            {
                _dateEnd = value;
            }
        }

    }

    public class ValidateModule
    {
        private string _name;
        private List<ValidateFile> _files;

        public ValidateModule(string name)
        {
            _name = name;
            _files = new List<ValidateFile>();
        }
        
        public void AddFile(ValidateFile file)
        {
            _files.Add(file);
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public List<ValidateFile> Files
        {
            get
            {
                return _files;
            }
        }

        /// <summary>
        /// The module's start is the start of the first file added, and its end is the end of the
        /// last one; this reflects the real span only when files are added in the order they were
        /// checked.
        /// </summary>
        public DateTime DateBegin
        {
            get
            {
                // An empty module reports DateTime.MinValue for both its start and its end.
                if (_files == null || _files.Count == 0)
                    return DateTime.MinValue;
                return _files[0].DateBegin;
            }
        }

        public DateTime DateEnd
        {
            get
            {
                if (_files == null || _files.Count == 0)
                    return DateTime.MinValue;
                return _files[_files.Count - 1].DateEnd;
            }
        }
    }
}
