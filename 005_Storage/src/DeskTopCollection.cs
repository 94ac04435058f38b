using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
    //This class allows us to create a central controlled place where we can put variables
    //that are large and rarely changed
    public class DeskTopCollection : System.Collections.DictionaryBase
    {
        //This is the instance of the class that will be returned
        private static DeskTopCollection instance;

        public static void CreateInstance()
        {
            if (DeskTopCollection.instance == null)
                instance = new DeskTopCollection();
        }

        public static void DestroyInstance()
        {
            instance = null;
        }

        //Created as singleton
        static DeskTopCollection()
        {
        }

        //Singleton access
        public static DeskTopCollection Instance
        {
            get { return DeskTopCollection.instance; }
        }

        //Object access via [] operator
        public object this[string name]
        {
            get { return DeskTopCollection.instance.Dictionary[name]; }
            set { DeskTopCollection.instance.Dictionary[name] = value; }
        }    

    }
}
