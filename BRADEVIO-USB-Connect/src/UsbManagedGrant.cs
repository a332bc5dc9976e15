namespace AlnoLix {
    /// <summary>
    /// The consent that UsbManagedSession hands the USB helper through its pipe as JSON. Times are
    /// UTC ticks.
    /// </summary>
    public sealed class UsbManagedGrant {
        public string Mode { get; set; }
        public string Bus { get; set; }
        public string Fingerprint { get; set; }
        public int TcpPort { get; set; }
        public string StopEvent { get; set; }
        public string ReadyEvent { get; set; }
        public int ParentId { get; set; }
        public long ParentStartUtcTicks { get; set; }
        public long ExpiresUtcTicks { get; set; }
        public long SessionEndsUtcTicks { get; set; }
        public string SessionId { get; set; }
        public bool Force { get; set; }
    }
}
