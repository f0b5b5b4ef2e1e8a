namespace BradaTra.ManagedAccessibility {
    /// <summary>
    /// The WinEvent constants that the listener hooks and that its callers raise.
    /// </summary>
    public enum WindowsEvents : uint {
        EventMin = ( 0x00000001 ) ,
        ObjectCreate = ( 0x00008000 ) ,
        ObjectNameChange = ( 0x0000800C ) ,
        EventMax = ( 0x7FFFFFFF ) ,
    }
}
