namespace RalraRio.Adapters.FilterDriver
{
    public class FilterDriverError
    {
        public int ErrorCode { get; set; }

        public string Description { get; set; }
    }
}
