namespace QuaroMex.Entities
{
    public enum ELEVATION_TYPE : int
    {
        /// <summary>
        /// The default value 0 is System, the highest elevation listed here.
        /// </summary>
        System = 0,
        Admin = 1,
        User = 2
    }
}
