namespace ManageabilityLib {
    using System.Runtime.InteropServices;

    /// <summary>
    /// This shares its IID with IBrDeviceServiceProvider, and the two must stay identical. The
    /// CoClass attribute makes new BrDeviceService() create a BrDeviceServiceClass.
    /// </summary>
    [Guid("FA9D0260-8A68-4963-89B5-D35CC363B1E4")]
    [CoClass(typeof(BrDeviceServiceClass))]
    [ComImport()]
    public interface BrDeviceService : IBrDeviceServiceProvider {
    }
}
