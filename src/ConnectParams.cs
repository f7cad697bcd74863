namespace Quest.DataCompare.PL
{
    /// <summary>
    /// What a connection needs to reach a server and a database.
    /// </summary>
    public class ConnectParams
    {
        public string DataSource { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string CurrentDB { get; set; }
        public string CurrentSchema { get; set; }
        public string Protocol { get; set; }
        public string Port { get; set; }
        public string Security { get; set; }
        public bool WinAuth { get; set; }
        /// <summary>
        /// Seconds; 0 means no limit.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Seconds a command may run, as DbCommand.CommandTimeout takes it; 0 means no limit.
        /// </summary>
        public int ExecutionTimeout { get; set; }
    }
}
