using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TELTANEX.VALRIBEX.Utils.ImportExport
{
    /// <summary>
    /// Captures the lines of an XML stream from an element's start tag to its end tag.
    /// </summary>
    class CaptureFilter
    {
        protected bool _filterActive;
        protected string _elementName;
        protected Regex _beginElementTag;
        protected Regex _endElementTag;
        protected List<string> _capturedStrings = new List<string>();

        public CaptureFilter(string patternStart)
        {
            _elementName = patternStart;
            // The tag must be followed by whitespace, '>' or '/', so the start tag of a longer
            // element name that begins with the same letters does not match.
            _beginElementTag = new Regex("<" + patternStart + "[\\s>/]", RegexOptions.Compiled);
            _endElementTag = new Regex("</" + patternStart + "\\s*>|<" + patternStart + "(?:\\s[^>]*)?/>", RegexOptions.Compiled);
        }

        //
        // True while the line belongs to the captured element.
        //
        public virtual bool IsActive(string inputLine)
        {
            // A new start tag clears earlier lines, so the list holds only the latest element,
            // even if an earlier one never closed.
            if (_beginElementTag.IsMatch(inputLine))
            {
                _filterActive = true;
                _capturedStrings.Clear();
            }
            if (!_filterActive)
                return false;
            _capturedStrings.Add(inputLine);
            // Tested after the line is added, so the end-tag line is captured too; a self-closing
            // tag starts and ends on the same line.
            if (_endElementTag.IsMatch(inputLine))
                _filterActive = false;
            return true;
        }
    }
}
