/*
 * Node predicate that tests a node's DeviceName against a regular expression. The string
 * constructor builds it case-insensitive, while a supplied Regex keeps its own options. A null
 * node evaluates to false, and a null DeviceName makes IsMatch throw ArgumentNullException.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System.Text.RegularExpressions;
    using TELTANEX.VALRIBEX.Utils;

    /// <summary>
    /// Matches nodes whose device name fits a regular expression.
    /// </summary>
    public class RegExPredicate : IPredicate<Node>
    {
        private Regex _regEx;

        public RegExPredicate(string searchString)
        {
            RegexOptions options = RegexOptions.IgnoreCase;
            _regEx = new Regex(searchString, options);
        }

        public RegExPredicate(Regex searchExpression)
        {
            _regEx = searchExpression;
        }

        public bool Evaluate(Node item)
        {
            if (item == null)
            {
                return false;
            }
            return _regEx.IsMatch(item.DeviceName);
        }
    }
}
