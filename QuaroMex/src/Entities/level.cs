namespace QuaroMex.Entities
{
    public enum level : int
    {
        /// <summary>
        /// Numbering starts at 1; a default value of 0 matches no member.
        /// </summary>
        Computer = 1,
        Section = 2,
        Company = 3,
        Ultra = 4
    }
}
