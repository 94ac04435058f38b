/*
 * Acts as a lookup key for a preset made of a panel ID and a preset number, which can also be
 * built from a panel name. Its string form comes from PresetCollection.ToKey, and its equality and
 * hash codes are based on the same two fields.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// represents a complex key for a preset
    /// </summary>
    public class PresetDescriptor
    {
        private FormId _panelId;
        private int _presetNumber;

        public PresetDescriptor(FormId panelId, int presetNumber)
        {
            _panelId = panelId;
            _presetNumber = presetNumber;
        }

        public PresetDescriptor(string panelName, int presetNumber)
        {
            _panelId = PanelPreset.PanelIdFromName(panelName);
            _presetNumber = presetNumber;
        }

        public override string ToString()
        {
            // Gives the same key string that PresetCollection builds from the panel ID and number.
            return PresetCollection.ToKey(_panelId, _presetNumber);
        }


        public override bool Equals(object obj)
        {
            bool isEqual = false;
            PresetDescriptor other = obj as PresetDescriptor;
            if (other != null)
            {
                // Two descriptors are equal only when both the panel ID and the preset number
                // match. Any other type, or null, is never equal.
                if (_panelId == other.PanelId && _presetNumber == other.PresetNumber)
                {
                    isEqual = true;
                }
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            // The preset number's text comes first, then the panel ID's text. For example, preset
            // 12 with a panel ID that prints as "A" hashes the string "12A".
            string combined = _presetNumber.ToString() + _panelId.ToString();
            return combined.GetHashCode();
        }

        #region Properties

        public FormId PanelId
        {
            get { return _panelId; }
            // The key fields can be set, so changing them also changes what Equals and GetHashCode
            // return.
            set { _panelId = value; }
        }

        public string PanelName
        {
            get { return PanelPreset.PanelNameFromId(_panelId); }
            set { _panelId = PanelPreset.PanelIdFromName(value); }
        }

        public int PresetNumber
        {
            get { return _presetNumber; }
            set { _presetNumber = value; }
        }

        public string PresetName
        {
            get { 
                return 
                PanelPreset.PresetNameFromNumber(_panelId, _presetNumber); }

        }

        #endregion
    }

}
