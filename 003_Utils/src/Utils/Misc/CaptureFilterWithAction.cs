using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TELTANEX.VALRIBEX.Utils.ImportExport
{
    /// <summary>
    /// Derived CaptureFilter to quickly extend functionality.
    /// </summary>
    class CaptureFilterWithAction : CaptureFilter
    {
        // Member variables.
        protected string _attributeString;
        protected Regex _attributePattern;
        protected bool _attributePatternMatched;

        //
        // StreamWriter for writeing 
        //
        protected StreamWriter _writer;

        //
        // Delegate type for the filter action. 
        //
        public delegate string FilterActionHandler(List<string> inputString);
        protected FilterActionHandler _action;

        public CaptureFilterWithAction(string patternStart, string attributePattern, FilterActionHandler action)
            : base(patternStart)
        {
            _attributeString = attributePattern;
            _attributePattern = new Regex(_attributeString, RegexOptions.Compiled);

            _action = action;
        }

        // 
        // This is the core of the class. Override this to give unique behavior. 
        //
        public override bool IsActive(string inputLine)
        {
            if (_filterActive == false && (inputLine.Contains(_elementName) == false))
                return false;

            if (_beginElementTag.IsMatch(inputLine))
            {
                _filterActive = true;
                _capturedStrings.Clear();
            }

            if (_attributePattern.IsMatch(inputLine))
            {
                _attributePatternMatched = true;
                _filterActive = true;
            }
            else if (_endElementTag.IsMatch(inputLine))
            {
                _capturedStrings.Add(inputLine);

                // store end state of filter
                _filterActive = false;

                // do action at the end of the match
                DoAction(_action, _writer);

                // clear the strings
                _capturedStrings.Clear();

                _attributePatternMatched = false;
                return true;
            }

            // Do all but end line.
            if (_filterActive == true)
            {
                _capturedStrings.Add(inputLine);
            }

            return _filterActive;
        }


        public MemoryStream ApplyActionOnStream(MemoryStream inputStream)
        {
            MemoryStream outputStream = new MemoryStream();
            _writer = new StreamWriter(outputStream);
            _writer.AutoFlush = true;

            string currentLine = string.Empty;

            StreamReader sr = new StreamReader(inputStream);

            sr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            currentLine = sr.ReadLine();

            // Inspect the file and send matched lines to block writer.
            while (currentLine != null)
            {
                if (!IsActive(currentLine))
                {
                    // Push non matches into original stream.
                    _writer.WriteLine(currentLine);
                }
                currentLine = sr.ReadLine();
            }

            // Close the reader now that we've processed
            sr.Close();

            return outputStream;
        }

        // Extend functionality in subclasses
        private void DoAction(FilterActionHandler action, StreamWriter writer)
        {
            if (_capturedStrings.Count > 0)
            {
                if (_attributePatternMatched == true && action != null)
                {
                    string newValue = action(_capturedStrings);

                    // Make sure there is useful return value.
                    if (newValue.Length > 0)
                    {
                        // Move the good values into the stream. 
                        writer.WriteLine(newValue);
                    }
                }
                else
                {
                    // If pattern was not found then write all captured strings into writer.
                    foreach (string str in _capturedStrings)
                    {
                        writer.WriteLine(str);
                    }
                }
            }
        }

    }
}
