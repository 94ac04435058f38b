/*
 * Holds two lists of speaker model names, filled from XML, and answers placement questions about
 * them. FromXml starts from empty lists and adds only the sections it finds, so a missing section
 * leaves its list empty rather than null. CanShareCircuit and CanHaveNonAdjacentModel read this
 * instance's NonAdjacentModels list. CanInsertBelow is static and does not use BelowModels; it
 * asks the shared array lookup table which models can go under the given model.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;


namespace TELTANEX.VALRIBEX.Storage
{
    public class SpeakerArrayRule
    {
        private List<String> _belowModels;

        private List<String> _nonAdjacentModels;

        public SpeakerArrayRule()
        {
            _belowModels = new List<string>();

            _nonAdjacentModels = new List<string>();
        }

		public bool CanHaveNonAdjacentModel
		{
			get 
			{
				// The getter reads the list through the property, so it expects a list to be
				// assigned; true means at least one name is present.
				if (NonAdjacentModels.Count == 0)
				{
					return false;
				}

				return true;
			}
		}

        public List<string> BelowModels
        {
            get
            {
                return _belowModels;
            }
            set
            {
                _belowModels = value;
            }
        }

        public List<string> NonAdjacentModels
        {
            get
            {
                return _nonAdjacentModels;
            }
            set
            {
                _nonAdjacentModels = value;
            }
        }

        public static SpeakerArrayRule FromXml(XElement parentElement)
        {
            var arrayRule = new SpeakerArrayRule();

            // Build the belowModel list.
            XElement belowElem = parentElement.Element("modelsBelow");

            if (belowElem != null)
            {
                // Only children named "name" are collected under modelsBelow, while the
                // nonAdjacentModels section below takes every child element whatever its tag.
                foreach (XElement item in belowElem.Elements("name"))
                {
                    arrayRule.BelowModels.Add(item.Value);
                }
            }

            // Build the nonAdjacentModels list.
            XElement adjacentElem = parentElement.Element("nonAdjacentModels");
            if (adjacentElem != null)
            {
                foreach (XElement item in adjacentElem.Elements())
                {
                    arrayRule.NonAdjacentModels.Add(item.Value);
                }
            }

            return arrayRule;
        }

        public static bool CanInsertBelow(string aboveModel, string belowModel)
        {
            // Matching is exact, case-sensitive string equality: true only when belowModel appears
            // in the list the lookup table returns for aboveModel.
            return global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.GetSuspendedModels(aboveModel).Exists(name => name == belowModel);
        }

        public bool CanShareCircuit(string model)
        {
            // Exact, case-sensitive match against this rule's NonAdjacentModels, so an empty list
            // always gives false.
            return NonAdjacentModels.Exists(name => name == model);
        }
    }
}
