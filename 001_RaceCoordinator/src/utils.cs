using System.Collections.Generic;
using System.Text;


namespace RaceCoordinator
{
    public class Utils
    {
        public static string ByteArrayToString(byte[] data, int count)
        {
            byte[] bytes = new byte[count];
            string result = "";
            for (int i = 0; i < count; i++)
            {
                result += data[i].ToString("X1");
                result += " ";
                bytes[i] = data[i];
            }
            string result2 = ASCIIEncoding.UTF8.GetString(bytes);
            result = result += " -- '" + result2 + "'";
            return result;
        }

        public static double GetMedianTime(List<double> sortedTimes)
        {
            if (sortedTimes.Count % 2 == 0)
            {
                // There is no middle index.  Return average of 2 middle values.
                int iA = (int)(sortedTimes.Count / 2);
                int iB = (int)iA - 1;
                double A = sortedTimes[iB];
                double B = sortedTimes[iA];
                double avg = (A + B) / 2;
                return avg;
            }
            else
            {
                // There is a middle index.  Return it.
                int i = sortedTimes.Count / 2;
                double m = sortedTimes[i];
                return m;
            }
        }
    }
}
