namespace DatabaseLib
{
    public enum SQLJoinTypes 
    { 
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no join type.
        /// </summary>
        INNER_JOIN= 1,
        LEFT_JOIN = 2,
        RIGHT_JOIN = 3,
        FULL_JOIN = 4,
        CROSS_JOIN = 5
    }
}
