namespace CyneZo
{
    /// <summary>
    /// Integer representation of SQL boolean values.
    /// </summary>
    public class SQLBoolean
    {
        /// <summary>
        /// Members are pinned to 0 and 1, so casting to int yields exactly those.
        /// </summary>
        public enum BooleanInt
        {
            False = 0,
            True = 1
        }

        public SQLBoolean()
        {
        }
    }


}
