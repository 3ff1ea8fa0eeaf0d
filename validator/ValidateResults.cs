/*
 * A named block of checks that can nest other blocks, forming the tree that WriteResults walks
 * recursively.
 */
using System.Collections.Generic;

namespace validator
{
    /// <summary>
    /// Класс для составления "блоков" в УПП - групп индивидуальных проверок
    /// </summary>
    public class ValidateResults
    { 
        string _name;
        List<ValidateResults> _valResults;
        List<ValidateResult> _results;

        /// <summary>
        /// Both lists start empty, so a new block is skipped on output until something is added.
        /// </summary>
        public ValidateResults(string name)
        {
            _name = name;
            _results = new List<ValidateResult>();
            _valResults = new List<ValidateResults>();
        }

        public void AddResult(ValidateResult result)
        {
            _results.Add(result);
        }

        public void AddResults(ValidateResults results)
        {
            _valResults.Add(results);
        }

        public string Name { get { return _name; } }
        public List<ValidateResult> Results { get { return _results; } }
        public List<ValidateResults> ValResults { get { return _valResults; } }
    }
}
