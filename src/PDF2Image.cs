/*
 * Converts PDF pages to image files by calling the Ghostscript library in-process. GetPDFLib finds
 * the library path by searching HKEY_LOCAL_MACHINE for a key whose name contains "Ghostscript" and
 * then, below it, for a value named GS_DLL; it caches the result. That path is what CreateImage
 * expects as libpath. CreateImage binds the library exports to static delegates through
 * LoadLibrary and GetProcAddress and builds a Ghostscript command line with pinned UTF-8
 * arguments. It then calls new instance, the optional argument encoding, init with arguments, exit
 * and delete, in that order.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace lanriNor
{
    internal class PDF2Image
    {
        /// <summary>
        /// Each delegate type mirrors the exported gsapi function bound to the static field below
        /// it. The instance is an opaque IntPtr that gsapi_new_instance returns and every later
        /// call receives.
        /// </summary>
        private delegate int CreateAPIInstance(out IntPtr pinstance, IntPtr caller_handle);
        private static CreateAPIInstance gsapi_new_instance;

        private delegate int InitAPI(IntPtr instance, int argc, IntPtr argv);
        private static InitAPI gsapi_init_with_args;

        private delegate int ExitAPI(IntPtr instance);
        private static ExitAPI gsapi_exit;

        private delegate void DeleteAPIInstance(IntPtr instance);
        private static DeleteAPIInstance gsapi_delete_instance;

        private delegate int SetArgEncoding(IntPtr instance, int encoding);
        private static SetArgEncoding gsapi_set_arg_encoding;

        /// <summary>
        /// Cache filled by GetPDFLib after its registry search. A null or empty value makes the
        /// next call search again.
        /// </summary>
        private static string _dllPath;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
        static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Once all four required exports are bound, later calls return true at once and ignore
        /// libPath, so a second library is never loaded. Returns false when the library cannot be
        /// loaded or any required export is missing.
        /// </summary>
        private static bool LoadLib(string libPath)
        {
            if (gsapi_new_instance != null && gsapi_init_with_args != null && gsapi_exit != null && gsapi_delete_instance != null)
            {
                return true;
            }

            var apiNameNewInstance = "gsapi_new_instance";
            var apiNameInitWithArgs = "gsapi_init_with_args";
            var apiNameExitAPI = "gsapi_exit";
            var apiNameDeleteInstance = "gsapi_delete_instance";

            var nLibHandle = LoadLibrary(libPath);

            if (nLibHandle == IntPtr.Zero) return false;

            var nApiPtrNewInstance = GetProcAddress(nLibHandle, apiNameNewInstance);
            var nApiPtrInitWithArgs = GetProcAddress(nLibHandle, apiNameInitWithArgs);
            var nApiPtrExitAPI = GetProcAddress(nLibHandle, apiNameExitAPI);
            var nApiPtrDeleteInstance = GetProcAddress(nLibHandle, apiNameDeleteInstance);
            var nApiPtrSetArgEncoding = GetProcAddress(nLibHandle, "gsapi_set_arg_encoding");

            if (nApiPtrNewInstance != IntPtr.Zero)
            {
                gsapi_new_instance = Marshal.GetDelegateForFunctionPointer(nApiPtrNewInstance, typeof(CreateAPIInstance)) as CreateAPIInstance;
            }
            if (nApiPtrInitWithArgs != IntPtr.Zero)
            {
                gsapi_init_with_args = Marshal.GetDelegateForFunctionPointer(nApiPtrInitWithArgs, typeof(InitAPI)) as InitAPI;
            }
            if (nApiPtrExitAPI != IntPtr.Zero)
            {
                gsapi_exit = Marshal.GetDelegateForFunctionPointer(nApiPtrExitAPI, typeof(ExitAPI)) as ExitAPI;
            }
            if (nApiPtrDeleteInstance != IntPtr.Zero)
            {
                gsapi_delete_instance = Marshal.GetDelegateForFunctionPointer(nApiPtrDeleteInstance, typeof(DeleteAPIInstance)) as DeleteAPIInstance;
            }
            // Optional: a library without it reads the arguments in the system code page.
            if (nApiPtrSetArgEncoding != IntPtr.Zero)
            {
                gsapi_set_arg_encoding = Marshal.GetDelegateForFunctionPointer(nApiPtrSetArgEncoding, typeof(SetArgEncoding)) as SetArgEncoding;
            }

            if (gsapi_new_instance == null || gsapi_init_with_args == null || gsapi_exit == null || gsapi_delete_instance == null) return false;

            return true;
        }

        /// <summary>
        /// Ghostscriptのパスを取得します。
        /// </summary>
        /// <returns></returns>
        public static string GetPDFLib()
        {
            string path = _dllPath;
            if (string.IsNullOrEmpty(path))
            {
                // Returns the first matching subkey it opens, comparing HKLM's direct children
                // before searching deeper.
                var gsroot = Search_For_Registry_Keys(Registry.LocalMachine, "Ghostscript");

                if (!(gsroot is null))
                {
                    // GS_DLL may sit at any depth below the found key, and the first one reached
                    // is used.
                    path = Search_For_Registry_Value(gsroot, "GS_DLL");
                    _dllPath = path;
                }
            }
            return path;
        }
        /// <summary>
        /// registry value
        /// </summary>
        /// <param name="rk"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        private static string Search_For_Registry_Value(RegistryKey rk, string search)
        {
            // Depth-first: this key's own value names are compared before any subkey is opened,
            // and the first match is returned.
            foreach (string valuename in rk.GetValueNames()) // value
                if (valuename.CompareTo(search) == 0)
                    return (string)rk.GetValue(valuename);

            foreach (string subkeyname in rk.GetSubKeyNames()) // sub keys
                try
                {
                    // A subkey that throws when opened or searched is skipped by the empty catch,
                    // and a null result from a subtree moves the search on to the next subkey.
                    using (RegistryKey subkey = rk.OpenSubKey(subkeyname))
                    {
                        string ResultKey = Search_For_Registry_Value(subkey, search);
                        if (ResultKey != null) return ResultKey;
                    }
                }
                catch { } // Some subkeys get a security exemption
            return null; // No result
        }

        /// <summary>
        /// registry key
        /// </summary>
        /// <param name="rk"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        private static RegistryKey Search_For_Registry_Keys(RegistryKey rk, string search)
        {
            // Names are matched case-insensitively through ToLower. All direct children are
            // compared before any of them is descended into, so a shallower match wins.
            if (rk.SubKeyCount > 0) // sub keys exist
            {
                foreach (string subkeyname in rk.GetSubKeyNames()) // sub key names
                {
                    if (subkeyname.ToLower().Contains(search.ToLower())) // search string
                        return rk.OpenSubKey(subkeyname);
                }

                // The second pass recurses only into children that have subkeys of their own. The
                // key returned from a deeper level is left open.
                foreach (string subkeyname in rk.GetSubKeyNames()) // sub key
                    try
                    {
                        using (RegistryKey subkey = rk.OpenSubKey(subkeyname))
                        if (subkey.SubKeyCount > 0) // down in the rabbit hole if the sub key has sub keys
                        {
                            RegistryKey ResultKey = Search_For_Registry_Keys(subkey, search);
                            if (ResultKey != null) return ResultKey;
                        }
                    }
                    catch { } // Some subkeys get a security exemption
            }
            return null; // No result
        }

        /// <summary>
        /// Returns false only when LoadLib fails. Otherwise it returns true after the instance is
        /// deleted, and any exception goes back to the caller.
        /// </summary>
        public static bool CreateImage(string inputPath, string outputPath, string imageFormat, int firstPage, int lastPage, int width, int height, string libpath)
        {
            var result = false;
            try
            {
                if (!LoadLib(libpath))
                {
                    return result;
                }

                //arguments
                var args = GetArgs(inputPath, outputPath, imageFormat, firstPage, lastPage, width, height);

                //pin
                var gcHandles = new GCHandle[args.Length];
                // Ghostscript takes a C-style argv. Each argument becomes a NUL-terminated UTF-8
                // byte array, pinned so the garbage collector cannot move it, and its address is
                // stored in argList; the pointer array itself is pinned next and passed as argv.
                var argList = new IntPtr[args.Length];

                for (var i = 0; i < args.Length; i++)
                {
                    gcHandles[i] = GCHandle.Alloc(StringToUtf8(args[i]), GCHandleType.Pinned);
                    argList[i] = gcHandles[i].AddrOfPinnedObject();
                }
                var gcIntPtr = GCHandle.Alloc(argList, GCHandleType.Pinned);


                //processing
                IntPtr gsInstance;
                gsapi_new_instance(out gsInstance, IntPtr.Zero);
                // The arguments are UTF-8 (GS_ARG_ENCODING_UTF8 is 1), so paths keep every character.
                if (gsapi_set_arg_encoding != null)
                    gsapi_set_arg_encoding(gsInstance, 1);
                // The arguments include -dBATCH, so the conversion runs inside this call. The pins
                // are released only after it returns.
                gsapi_init_with_args(gsInstance, args.Length, gcIntPtr.AddrOfPinnedObject());

                //unpin
                for (var i = 0; i < gcHandles.Length; i++)
                {
                    gcHandles[i].Free();
                }
                gcIntPtr.Free();

                // Exit ends the interpreter and has to come before delete, which frees the
                // instance.
                gsapi_exit(gsInstance);
                gsapi_delete_instance(gsInstance);

                result = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// The string in UTF-8, the encoding CreateImage sets for the arguments, and a NUL is
        /// appended. "abc" becomes 4 bytes: 61 62 63 00.
        /// </summary>
        public static byte[] StringToUtf8(string original)
        {
            return System.Text.Encoding.UTF8.GetBytes(original + "\0");
        }

        /// <summary>
        /// Builds the Ghostscript command line with the input file last. imageformat is used as the
        /// output device name. width and height go into -r, a resolution in dots per inch, not a
        /// pixel size. For pages 1 to 3 at 150 by 150 this produces -dFirstPage=1, -dLastPage=3 and
        /// -r150x150.
        /// </summary>
        private static string[] GetArgs(string inputPath, string outputPath, string imageformat, int firstPage, int lastPage, int width, int height)
        {
            return new[] {
                    "-q",
                    "-dQUIET",
                    "-dPARANOIDSAFER",
                    "-dBATCH",
                    "-dNOPAUSE",
                    "-dNOPROMPT",
                    "-dMaxBitmap=5000000",
                    $"-dFirstPage={firstPage}",
                    $"-dLastPage={lastPage}",
                    "-dAlignToPixels=0",
                    "-dGridFitTT=0",
                    $"-sDEVICE={imageformat}",
                    "-dTextAlphaBits=4",
                    "-dGraphicsAlphaBits=4",
                    $"-r{width}x{height}",
                    $"-sOutputFile={outputPath}",
                    inputPath
            };
        }

    }

}
