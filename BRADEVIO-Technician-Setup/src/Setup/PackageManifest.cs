/*
 * Holds a fixed list of the technician package's files, each with a 64-character hex value, plus a
 * module name and a version string. Names and Hashes are parallel arrays: both have 27 entries,
 * and the value at an index belongs to the file name at the same index. Reordering, adding or
 * removing an entry in one array without doing the same in the other pairs every later file with
 * the wrong value.
 */
namespace AlnoLix.Setup {
    /// <summary>
    /// Holds only constants and read-only arrays, so it keeps no state that changes at run time.
    /// </summary>
    internal static class PackageManifest {
        /// <summary>
        /// Text that labels the package as the technician module, stored as a compile-time
        /// constant.
        /// </summary>
        internal const string Module = "technician";
        /// <summary>
        /// Compile-time constant, so callers in other assemblies copy its value when they are
        /// built.
        /// </summary>
        internal const string Version = "0.44.5.0";
        /// <summary>
        /// The readonly modifier stops this field from being reassigned, but the array's elements
        /// can still be overwritten. The names carry case exactly as shown, including file
        /// extensions.
        /// </summary>
        internal static readonly string[] Names = new string[]{"COPYING-usbipd-win.txt", "Collect-Qualification.ps1", "Connection-Guide.html", "Download-RustDesk.ps1", "Download-USB-Test-Drivers.ps1", "Install-Bundled-USB.ps1", "Internet-USB-Guide.html", "LICENSE-RustDesk.txt", "LICENSE-usbip-win2.txt", "LICENSE-usbipd-win.txt", "BRADEVIO-Engine.payload", "BRADEVIO-Engine.source", "BRADEVIO-Technician.exe", "BRADEVIO-USB-Connect.exe", "BRADEVIO-USB-Connect.exe.config", "BRADEVIO-USB-Test.exe", "BRADEVIO-USB-Test.exe.config", "Owner-Controls-Guide.html", "README.txt", "RECOVER-AlnoLix.cmd", "RustDesk-Guide.html", "START-AlnoLix.cmd", "THIRD-PARTY-NOTICES.txt", "USB-Test-Guide.html", "USBip-0.9.8.1-x64.exe", "Windows-Sign-In.html", "module.mode"};
        /// <summary>
        /// Each 64-character hex string matches a 256-bit digest such as SHA-256. Entries 15 and 17
        /// are the same, and these line up with the two .exe.config names.
        /// </summary>
        internal static readonly string[] Hashes = new string[]{"33bc26d4498c183b703d1760ee45b8774d21d6e0178ca393dc715271840c7a21", "7e2297463f9bdfb334105ce53167e1e769191c0d954585d177f7fa0a51a65897", "e3e58a9fa9f389892d1ef29bd3103a40d0024c9bfa149a4032a9b3a1659191f7", "5e141df314f4d12766a2dbb142a3e2667f3928f21fe4499e88f6acfbf58c44f7", "329c6e084e6cbe5f7692c0b7c6cf09930b5017f05320516faff593aedc8f42be", "add7f77208b44755099ff371b67541e4c7e2c251431428f7d8a5fc20db983324", "6d662860a9e921e1d3be5f55cc2461119171fadcb4dd699568720d196b64b7b0", "8486a10c4393cee1c25392769ddd3b2d6c242d6ec7928e1414efff7dfb2f07ef", "723572b1487231edcc3a2594da30961c693da7a0d7b676ca718fe3391920b8ca", "fb981668c18a279e285fc4d83fba1e836cc84dd4daa73c9697d3cfd2d8aca6e0", "99db2fb08f5314d047ccce1d91a15cdf4813247c7f861b350fb93c970d02b25f", "ec6244d72d10fa680db9680b071757093fce6b28fc9d25b24afafd5779c46412", "a82081a48682d016d6769dd5d6b397031950a8b436f51e85d7a9512bfc9af0cc", "4d04d47d75917e9be80d94cd8c7ef2c9105879cd54b76b8f6f92372a705e262e", "4f66ae8ab644a65e344e0fa4ce900190837bd6f8a864acf2db49496712202944", "6238a54995fb207e6ba763b63b53350867db5a631ebf6293ac8edbd2f3c71561", "4f66ae8ab644a65e344e0fa4ce900190837bd6f8a864acf2db49496712202944", "3ce6ebc2331d1f53184e33dcc50dc0e29249f27bee6fc3516ab196b9374e0a96", "923c63de53b7f8684e1ab7bd6aa124ccfe9ca3621be3bda0d6127b0ad59c0347", "3ab687a920d42bcb79777dd854cdbdb87bc9d468187fbb803f0f17dc54ac5ed3", "2fe4f4ae8f0e0095ac6c1c9d3f35df088b2d1eaa2039126f6642cd7bdf259efb", "f47b0d010084d859d75082514ff8ec7acc913caa6643d6a7a195a27555fa4d9f", "d6fb521bb43f6ba999e68a60788cc19a9e6bf8993bce4d835c77f1f932a39c94", "4c0b540ff07813ae3c5793d4c5f67513f0900617eb65ef72d59b9a8eea520356", "38cad6d4432b52d5bb9409d9ad03b72fdffc4ada4cd3a48fbeca1a2752a8518a", "485cbc75a82f66a9113ec0e79910bdbf722eafa054dc7a83570324d60f7516ce", "e31713ebac273c07f8a509ccbb9ebab3629b52d84eb49c0f5d849227afb9b1be"};
    }
}
