using System.Text;

namespace TELTANEX.VALRIBEX.Utils
{
    public class StringHelper
    {
        public static byte[] StringToByteArray(string str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        public static string ByteArrayToString(byte[] input)
        {
            string str;
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            str = encoding.GetString(input);

            return str;
        }
    }
}
