namespace Skipper.Connection.Model
{
    /// <summary>
    /// Meta data of one Signal K path, as the REST API gives it under "meta".
    /// </summary>
    public class SignalKPathInfo
    {
        public SignalKPathInfo(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public string Units { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string[] Sources { get; set; }
        public SignalKZone[] Zones { get; set; }
    }

    /// <summary>
    /// One zone of a path's meta: a value range and the state it stands for.
    /// </summary>
    public class SignalKZone
    {
        public double? Lower { get; set; }
        public double? Upper { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
    }
}
