/*
 * Holds an enum that pairs no with zero and yes with one.
 */
namespace MqUtilsNET
{
    public class YesNo
    {
        public enum Values
        {
            eNo = 0,
            eYes = 1
        }
    }
}
