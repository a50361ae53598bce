/*
 * Loads native DLLs named in a list file in the module directory and binds each DLL's exported
 * functions to delegates through generated calli stubs. It then forwards every ATS callback to
 * each loaded DLL in list order. GetInstance hands out one shared object. atsLoad must run first,
 * because every other method only iterates the list it fills. atsDispose empties the list again.
 * In atsElapse the modules form a chain: after the first frame, the first module is driven by the
 * caller's handle inputs and each later module is fed the handles returned by the Elapse before
 * it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace AtsPlugin
{
    /// <summary>
    /// Holds the loaded modules and the first-frame flag. Every public method except GetInstance
    /// walks m_detailmodules front to back.
    /// </summary>
    internal class DetailManager
    {
        /// <summary>
        /// Handle setters take a single int. They are invoked through a cdecl calli stub made by
        /// GetCalliDelegate.
        /// </summary>
        private delegate void DETAILMODULE_ATSSETREVERSER(int pos);
        private delegate void DETAILMODULE_ATSSETPOWER(int notch);
        private delegate void DETAILMODULE_ATSSETBRAKE(int notch);

        /// <summary>
        /// One record per loaded DLL: its library handle, one delegate per export (null when that
        /// export is missing), and last_handle, the handles last sent to this DLL's setters.
        /// Because it is a struct held in a List, any change must be made on a copy and written
        /// back by index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ST_DETAILMODULE_ATS_DELEGATE_FUNC
        {
            public IntPtr hm_dll { get; set; }
            public DETAILMODULE_ATSLOAD atsLoad { get; set; }
            public DETAILMODULE_ATSDISPOSE atsDispose { get; set; }
            public DETAILMODULE_ATSGETPLUGINVERSION atsGetPluginVersion { get; set; }
            public DETAILMODULE_ATSSETVEHICLESPEC atsSetVehicleSpec { get; set; }
            public DETAILMODULE_ATSINITIALIZE atsInitialize { get; set; }
            public DETAILMODULE_ATSELAPSE atsElapse { get; set; }
            public DETAILMODULE_ATSSETPOWER atsSetPower { get; set; }
            public DETAILMODULE_ATSSETBRAKE atsSetBrake { get; set; }
            public DETAILMODULE_ATSSETREVERSER atsSetReverser { get; set; }
            public DETAILMODULE_ATSKEYDOWN atsKeyDown { get; set; }
            public DETAILMODULE_ATSKEYUP atsKeyUp { get; set; }
            public DETAILMODULE_ATSHORNBLOW atsHornBlow { get; set; }
            public DETAILMODULE_ATSDOOROPEN atsDoorOpen { get; set; }
            public DETAILMODULE_ATSDOORCLOSE atsDoorClose { get; set; }
            public DETAILMODULE_ATSSETSIGNAL atsSetSignal { get; set; }
            public DETAILMODULE_ATSSETBEACONDATA atsSetBeaconData { get; set; }
            public Ats.ATS_HANDLES last_handle { get; set; }
        }

        /// <summary>
        /// Returns IntPtr.Zero when the DLL cannot be loaded, which atsLoad checks before binding
        /// exports.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string filename);

        /// <summary>
        /// Looks up an export by its undecorated name and returns IntPtr.Zero when it is absent,
        /// which GetCalliDelegate turns into a null delegate.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string name);

        /// <summary>
        /// Releases a handle obtained from LoadLibrary. atsDispose calls it only after the module's
        /// Dispose export has run.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Maps a by-ref type to the matching pointer type for the unmanaged calli signature by
        /// rewriting the type name; for example "System.Int32&amp;" becomes "System.Int32*". Any
        /// other type is returned unchanged.
        /// </summary>
        private static Type GetNativeType(Type type)
        {
            if (type.IsByRef)
                return Type.GetType(type.FullName.Replace("&", "*"));

            return type;
        }

        /// <summary>
        /// Builds a delegate of type TDelegate that calls the export methodName directly. It
        /// returns null when the export is missing. Otherwise it emits a dynamic method with the
        /// delegate's managed signature whose body loads every argument, pushes the raw function
        /// address, performs a cdecl calli and returns the native result.
        /// </summary>
        private TDelegate GetCalliDelegate<TDelegate>(IntPtr moduleHandle, String methodName)
            where TDelegate : class
        {
            var processAddress = GetProcAddress(moduleHandle, methodName);

            if (processAddress == IntPtr.Zero)
                return default;

            var delegateType = typeof(TDelegate);
            // The delegate's Invoke method supplies the signature that the stub must match, both
            // for the managed side and for the native call.
            var invokeMethod = delegateType.GetMethod("Invoke");
            var returnType = invokeMethod.ReturnType;
            var nativeReturnType = GetNativeType(invokeMethod.ReturnType);
            var parameters = invokeMethod.GetParameters();
            var parameterTypes = new Type[parameters.Length];
            var nativeParameterTypes = new Type[parameters.Length];

            for (var i = 0; i < parameters.Length; i++)
            {
                parameterTypes[i] = parameters[i].ParameterType;
                nativeParameterTypes[i] = GetNativeType(parameters[i].ParameterType);
            }

            // The dynamic method is tied to this class's module. The final true skips visibility
            // checks, so private delegate and struct types can appear in its signature.
            var dynamicMethod =
                new System.Reflection.Emit.DynamicMethod(
                    "CalliInvoke",
                    returnType,
                    parameterTypes,
                    typeof(ST_DETAILMODULE_ATS_DELEGATE_FUNC).Module,
                    true
                );

            var generator = dynamicMethod.GetILGenerator();

            // Arguments are pushed in declaration order so they line up with the native
            // parameters. Indices 0 to 3 use the short Ldarg opcodes and any higher index uses the
            // general form.
            for (var i = 0; i < nativeParameterTypes.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                        break;
                    case 1:
                        generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                        break;
                    case 2:
                        generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
                        break;
                    case 3:
                        generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_3);
                        break;
                    default:
                        generator.Emit(System.Reflection.Emit.OpCodes.Ldarg, i);
                        break;
                }
            }

            // The function address goes on the stack after the arguments, because calli takes its
            // target from the top of the stack. It is embedded as a constant of the process
            // pointer width, and any width other than 4 or 8 bytes throws.
            switch (IntPtr.Size)
            {
                case 4:
                    generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, processAddress.ToInt32());
                    break;
                case 8:
                    generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, processAddress.ToInt64());
                    break;
                default:
                    throw new PlatformNotSupportedException();
            }

            // Calls the address as an unmanaged cdecl function. Struct arguments are passed by
            // value, and the native return value is left on the stack for Ret.
            generator.EmitCalli(
                System.Reflection.Emit.OpCodes.Calli,
                CallingConvention.Cdecl,
                nativeReturnType,
                nativeParameterTypes
            );

            generator.Emit(System.Reflection.Emit.OpCodes.Ret);

            // Binds the finished stub to the requested delegate type, so callers invoke the export
            // like an ordinary delegate.
            return dynamicMethod.CreateDelegate(delegateType) as TDelegate;
        }

        /// <summary>
        /// Delegate shapes for the remaining exports. Each managed signature here becomes the
        /// native signature of the generated stub.
        /// </summary>
        private delegate void DETAILMODULE_ATSLOAD();
        private delegate void DETAILMODULE_ATSDISPOSE();
        private delegate int DETAILMODULE_ATSGETPLUGINVERSION();
        private delegate void DETAILMODULE_ATSSETVEHICLESPEC(Ats.ATS_VEHICLESPEC vspec);
        private delegate void DETAILMODULE_ATSINITIALIZE(int param);
        /// <summary>
        /// Elapse receives the vehicle state by value and raw pointers to the caller's panel and
        /// sound arrays, which the DLL may write into. It returns the handle positions it wants
        /// applied.
        /// </summary>
        private unsafe delegate Ats.ATS_HANDLES DETAILMODULE_ATSELAPSE(
            Ats.ATS_VEHICLESTATE vs,
            int* p_panel,
            int* p_sound
        );
        private delegate void DETAILMODULE_ATSKEYDOWN(int ats_key_code);
        private delegate void DETAILMODULE_ATSKEYUP(int ats_key_code);
        private delegate void DETAILMODULE_ATSHORNBLOW(int ats_horn);
        private delegate void DETAILMODULE_ATSDOOROPEN();
        private delegate void DETAILMODULE_ATSDOORCLOSE();
        private delegate void DETAILMODULE_ATSSETSIGNAL(int signal);
        private delegate void DETAILMODULE_ATSSETBEACONDATA(Ats.ATS_BEACONDATA beacon_data);

        /// <summary>
        /// Created lazily on the first GetInstance call and then reused.
        /// </summary>
        private static DetailManager instance = null;
        /// <summary>
        /// Stays true until the first atsElapse call made while at least one module is loaded. It
        /// selects the path that sends every handle to every module unconditionally.
        /// </summary>
        private bool first_time = true;
        /// <summary>
        /// Filled in the order of lines in the list file. That order decides call order for every
        /// callback and the chaining order in atsElapse.
        /// </summary>
        private List<ST_DETAILMODULE_ATS_DELEGATE_FUNC> m_detailmodules = new List<ST_DETAILMODULE_ATS_DELEGATE_FUNC>();

        /// <summary>
        /// Public, so a separate instance with its own empty module list can be made besides the
        /// shared one.
        /// </summary>
        public DetailManager() { }

        /// <summary>
        /// Returns the shared instance, creating it on first use.
        /// </summary>
        public static DetailManager GetInstance()
        {
            if (instance == null)
            {
                instance = new DetailManager();
            }

            return instance;
        }

        /// <summary>
        /// Reads the DLL list file and loads each named DLL. A missing list file, a line naming no
        /// existing file, and a DLL that LoadLibrary rejects are all skipped without error. If no
        /// module is loaded, the other methods do nothing and atsElapse returns its inputs. Calling
        /// it again appends to the existing list.
        /// </summary>
        public void atsLoad(string _module_dir)
        {
            // The list file name depends on process width. For example, with dir "C:\p" a 64-bit
            // process reads "C:\p\detailmodulesx64.txt" and a 32-bit one reads
            // "C:\p\detailmodules.txt".
            string path = _module_dir + "\\detailmodules";

            if (IntPtr.Size == 8)
            {
                path += "x64";
            }

            path += ".txt";

            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path, Encoding.GetEncoding("UTF-8")))
                {
                    // load plugin dll
                    while (reader.EndOfStream == false)
                    {
                        // Each line is a file name relative to the module directory. An empty line
                        // yields a directory path, which File.Exists rejects, so the line is
                        // skipped.
                        String dll_name = reader.ReadLine();
                        String dll_path = _module_dir + "\\" + dll_name;

                        if (File.Exists(dll_path))
                        {
                            ST_DETAILMODULE_ATS_DELEGATE_FUNC detail_module_info = new ST_DETAILMODULE_ATS_DELEGATE_FUNC();

                            // LoadLibrary
                            detail_module_info.hm_dll = LoadLibrary(dll_path);

                            // Modules are bound and recorded only when the library actually
                            // loaded.
                            if (detail_module_info.hm_dll != IntPtr.Zero)
                            {
                                // export function
                                detail_module_info.atsLoad = GetCalliDelegate<DETAILMODULE_ATSLOAD>(
                                    detail_module_info.hm_dll,
                                    "Load"
                                );
                                detail_module_info.atsDispose = GetCalliDelegate<DETAILMODULE_ATSDISPOSE>(
                                    detail_module_info.hm_dll,
                                    "Dispose"
                                );
                                detail_module_info.atsGetPluginVersion =
                                    GetCalliDelegate<DETAILMODULE_ATSGETPLUGINVERSION>(
                                        detail_module_info.hm_dll,
                                        "GetPluginVersion"
                                    );
                                detail_module_info.atsSetVehicleSpec = GetCalliDelegate<DETAILMODULE_ATSSETVEHICLESPEC>(
                                    detail_module_info.hm_dll,
                                    "SetVehicleSpec"
                                );
                                detail_module_info.atsInitialize = GetCalliDelegate<DETAILMODULE_ATSINITIALIZE>(
                                    detail_module_info.hm_dll,
                                    "Initialize"
                                );
                                detail_module_info.atsElapse = GetCalliDelegate<DETAILMODULE_ATSELAPSE>(
                                    detail_module_info.hm_dll,
                                    "Elapse"
                                );
                                detail_module_info.atsSetPower = GetCalliDelegate<DETAILMODULE_ATSSETPOWER>(
                                    detail_module_info.hm_dll,
                                    "SetPower"
                                );
                                detail_module_info.atsSetBrake = GetCalliDelegate<DETAILMODULE_ATSSETBRAKE>(
                                    detail_module_info.hm_dll,
                                    "SetBrake"
                                );
                                detail_module_info.atsSetReverser = GetCalliDelegate<DETAILMODULE_ATSSETREVERSER>(
                                    detail_module_info.hm_dll,
                                    "SetReverser"
                                );
                                detail_module_info.atsKeyDown = GetCalliDelegate<DETAILMODULE_ATSKEYDOWN>(
                                    detail_module_info.hm_dll,
                                    "KeyDown"
                                );
                                detail_module_info.atsKeyUp = GetCalliDelegate<DETAILMODULE_ATSKEYUP>(
                                    detail_module_info.hm_dll,
                                    "KeyUp"
                                );
                                detail_module_info.atsHornBlow = GetCalliDelegate<DETAILMODULE_ATSHORNBLOW>(
                                    detail_module_info.hm_dll,
                                    "HornBlow"
                                );
                                detail_module_info.atsDoorOpen = GetCalliDelegate<DETAILMODULE_ATSDOOROPEN>(
                                    detail_module_info.hm_dll,
                                    "DoorOpen"
                                );
                                detail_module_info.atsDoorClose = GetCalliDelegate<DETAILMODULE_ATSDOORCLOSE>(
                                    detail_module_info.hm_dll,
                                    "DoorClose"
                                );
                                detail_module_info.atsSetSignal = GetCalliDelegate<DETAILMODULE_ATSSETSIGNAL>(
                                    detail_module_info.hm_dll,
                                    "SetSignal"
                                );
                                detail_module_info.atsSetBeaconData = GetCalliDelegate<DETAILMODULE_ATSSETBEACONDATA>(
                                    detail_module_info.hm_dll,
                                    "SetBeaconData"
                                );

                                // Load runs as soon as this DLL is bound, before later DLLs in the
                                // list are loaded.
                                if (detail_module_info.atsLoad != null)
                                {
                                    // Load
                                    detail_module_info.atsLoad();
                                }

                                // A loaded DLL is kept even if it exports none of these functions,
                                // so its handle is still freed by atsDispose.
                                m_detailmodules.Add(detail_module_info);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each module in list order, calls Dispose if exported and then frees the library.
        /// Clearing the list afterwards makes every forwarder a no-op until atsLoad runs again.
        /// </summary>
        public void atsDispose()
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsDispose != null)
                {
                    // Dispose
                    cur.atsDispose();
                }

                if (cur.hm_dll != IntPtr.Zero)
                {
                    // FreeLibrary
                    FreeLibrary(cur.hm_dll);
                }
            }

            m_detailmodules.Clear();
        }

        /// <summary>
        /// Returns nothing and only validates. It throws at the first module whose reported version
        /// differs from Ats.ATS_VERSION, so modules after it are not queried. Modules without the
        /// export pass.
        /// </summary>
        public void atsGetPluginVersion()
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsGetPluginVersion != null && cur.atsGetPluginVersion() != Ats.ATS_VERSION)
                {
                    throw new Exception("File version not supported.");
                }
            }
        }

        /// <summary>
        /// Passes the same vehicle spec to every module that exports SetVehicleSpec.
        /// </summary>
        public void atsSetVehicleSpec(Ats.ATS_VEHICLESPEC _vspec)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsSetVehicleSpec != null)
                {
                    // SetVehicleSpec
                    cur.atsSetVehicleSpec(_vspec);
                }
            }
        }

        /// <summary>
        /// Forwards the initialization parameter unchanged to each module in list order.
        /// </summary>
        public void atsInitialize(int _param)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsInitialize != null)
                {
                    // Initialize
                    cur.atsInitialize(_param);
                }
            }
        }

        /// <summary>
        /// Runs one frame through the chain and returns the handles to apply. res starts as the
        /// caller's inputs, so with no modules, or no module exporting Elapse, those inputs come
        /// back unchanged. The allow flags only affect the first module after the first frame.
        /// </summary>
        public unsafe Ats.ATS_HANDLES atsElapse(
            Ats.ATS_VEHICLESTATE _vehicleState, 
            int* _pPanel, 
            int* _pSound, 
            int _power, 
            int _brake, 
            int _reverser, 
            bool _allowPower = true, 
            bool _allowBrake = true, 
            bool _allowReverser = true
        )
        {
            Ats.ATS_HANDLES res = new Ats.ATS_HANDLES { Power = _power, Brake = _brake, Reverser = _reverser };

            if (m_detailmodules.Count > 0)
            {
                // First frame: every module gets SetPower, SetBrake and SetReverser with the
                // caller's raw inputs, ignoring the allow flags, and last_handle records them.
                // Each Elapse overwrites res, so the last module with Elapse decides the result.
                // On this frame, later modules are not fed earlier results.
                if (first_time)
                {
                    for (int i = 0; i < m_detailmodules.Count; i++)
                    {
                        ST_DETAILMODULE_ATS_DELEGATE_FUNC tmp_detail_module_info = new ST_DETAILMODULE_ATS_DELEGATE_FUNC();
                        // The indexer returns a copy of the struct, so the updated last_handle
                        // only persists through the write-back below.
                        tmp_detail_module_info = m_detailmodules[i];

                        Ats.ATS_HANDLES tmp_last_handle = tmp_detail_module_info.last_handle;

                        if (tmp_detail_module_info.atsSetPower != null)
                        {
                            // SetPower
                            tmp_detail_module_info.atsSetPower(_power);
                        }
                        tmp_last_handle.Power = _power;

                        if (tmp_detail_module_info.atsSetBrake != null)
                        {
                            // SetBrake
                            tmp_detail_module_info.atsSetBrake(_brake);
                        }
                        tmp_last_handle.Brake = _brake;

                        if (tmp_detail_module_info.atsSetReverser != null)
                        {
                            // SetReverser
                            tmp_detail_module_info.atsSetReverser(_reverser);
                        }
                        tmp_last_handle.Reverser = _reverser;

                        tmp_detail_module_info.last_handle = tmp_last_handle;

                        m_detailmodules[i] = tmp_detail_module_info;

                        if (m_detailmodules[i].atsElapse != null)
                        {
                            // Elapse
                            res = m_detailmodules[i].atsElapse(_vehicleState, _pPanel, _pSound);
                        }
                    }

                    // Cleared only here, so while no module is loaded every frame still counts as
                    // the first.
                    first_time = false;
                }
                else
                {
                    for (int i = 0; i < m_detailmodules.Count; i++)
                    {
                        ST_DETAILMODULE_ATS_DELEGATE_FUNC tmp_detail_module_info = new ST_DETAILMODULE_ATS_DELEGATE_FUNC();
                        tmp_detail_module_info = m_detailmodules[i];

                        Ats.ATS_HANDLES tmp_last_handle = tmp_detail_module_info.last_handle;

                        // The first module follows the caller's inputs, and a setter fires only
                        // when the value differs from what it last sent and the allow flag is set.
                        // A disallowed change leaves last_handle unchanged and is retried on a
                        // later frame. Example: last Power 2, _power 3, allowPower false gives no
                        // call; next frame with allowPower true gives SetPower(3).
                        if (i == 0)
                        {
                            if (_power != tmp_last_handle.Power && _allowPower)
                            {
                                if (tmp_detail_module_info.atsSetPower != null)
                                {
                                    // SetPower
                                    tmp_detail_module_info.atsSetPower(_power);
                                }
                                tmp_last_handle.Power = _power;
                            }

                            if (_brake != tmp_last_handle.Brake && _allowBrake)
                            {
                                if (tmp_detail_module_info.atsSetBrake != null)
                                {
                                    // SetBrake
                                    tmp_detail_module_info.atsSetBrake(_brake);
                                }
                                tmp_last_handle.Brake = _brake;
                            }

                            if (_reverser != tmp_last_handle.Reverser && _allowReverser)
                            {
                                if (tmp_detail_module_info.atsSetReverser != null)
                                {
                                    // SetReverser
                                    tmp_detail_module_info.atsSetReverser(_reverser);
                                }
                                tmp_last_handle.Reverser = _reverser;
                            }

                            tmp_detail_module_info.last_handle = tmp_last_handle;

                            // This module's output becomes the input that the next module compares
                            // against.
                            if (tmp_detail_module_info.atsElapse != null)
                            {
                                // Elapse
                                res = tmp_detail_module_info.atsElapse(_vehicleState, _pPanel, _pSound);
                            }

                            m_detailmodules[i] = tmp_detail_module_info;
                        }
                        else
                        {
                            // Later modules take the previous Elapse output, or the caller's
                            // inputs if no earlier module returned one, and ignore the allow
                            // flags. Example: driver Brake 3, module 0 returns Brake 8, and module
                            // 1 last got 3, so SetBrake(8) is sent to module 1.
                            if (tmp_last_handle.Power != res.Power)
                            {
                                if (tmp_detail_module_info.atsSetPower != null)
                                {
                                    // SetPower
                                    tmp_detail_module_info.atsSetPower(res.Power);
                                }
                                tmp_last_handle.Power = res.Power;
                            }

                            if (tmp_last_handle.Brake != res.Brake)
                            {
                                if (tmp_detail_module_info.atsSetBrake != null)
                                {
                                    // SetBrake
                                    tmp_detail_module_info.atsSetBrake(res.Brake);
                                }
                                tmp_last_handle.Brake = res.Brake;
                            }

                            if (tmp_last_handle.Reverser != res.Reverser)
                            {
                                if (tmp_detail_module_info.atsSetReverser != null)
                                {
                                    // SetReverser
                                    tmp_detail_module_info.atsSetReverser(res.Reverser);
                                }
                                tmp_last_handle.Reverser = res.Reverser;
                            }

                            // Records what was sent, so an unchanged value is not sent again next
                            // frame.
                            tmp_detail_module_info.last_handle = tmp_last_handle;

                            if (tmp_detail_module_info.atsElapse != null)
                            {
                                // Elapse
                                res = tmp_detail_module_info.atsElapse(_vehicleState, _pPanel, _pSound);
                            }

                            m_detailmodules[i] = tmp_detail_module_info;
                        }
                    }
                }
            }

            // The handles from the last module in the chain that exports Elapse, or the caller's
            // inputs when none does.
            return res;
        }

        /// <summary>
        /// Forwards the key code unchanged to each module in list order.
        /// </summary>
        public void atsKeyDown(int _ats_key_code)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsKeyDown != null)
                {
                    // KeyDown
                    cur.atsKeyDown(_ats_key_code);
                }
            }
        }

        /// <summary>
        /// Key release goes to every module, including those that never saw the matching KeyDown.
        /// </summary>
        public void atsKeyUp(int _ats_key_code)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsKeyUp != null)
                {
                    // KeyUp
                    cur.atsKeyUp(_ats_key_code);
                }
            }
        }

        /// <summary>
        /// Forwards the horn type unchanged to each module in list order.
        /// </summary>
        public void atsHornBlow(int _ats_horn)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsHornBlow != null)
                {
                    // HornBlow
                    cur.atsHornBlow(_ats_horn);
                }
            }
        }

        /// <summary>
        /// Forwards the door-open event to each module in list order.
        /// </summary>
        public void atsDoorOpen()
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsDoorOpen != null)
                {
                    // DoorOpen
                    cur.atsDoorOpen();
                }
            }
        }

        /// <summary>
        /// Forwards the door-close event to each module in list order.
        /// </summary>
        public void atsDoorClose()
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsDoorClose != null)
                {
                    // DoorClose
                    cur.atsDoorClose();
                }
            }
        }

        /// <summary>
        /// Forwards the signal value unchanged to each module in list order.
        /// </summary>
        public void atsSetSignal(int _signal)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsSetSignal != null)
                {
                    // SetSignal
                    cur.atsSetSignal(_signal);
                }
            }
        }

        /// <summary>
        /// Every module receives the same beacon struct by value.
        /// </summary>
        public void atsSetBeaconData(Ats.ATS_BEACONDATA beacon_data)
        {
            foreach (ST_DETAILMODULE_ATS_DELEGATE_FUNC cur in m_detailmodules)
            {
                if (cur.atsSetBeaconData != null)
                {
                    // SetBeaconData
                    cur.atsSetBeaconData(beacon_data);
                }
            }
        }
    }
}
