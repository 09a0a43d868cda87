using System;
using System.Runtime.InteropServices;
using System.Text;
using MelonLoader;
using MelonLoader.NativeUtils;

namespace V2T;

/// Adds V2T's own attribute while a lobby is being created, through the native
/// EOS_SessionModification_AddAttribute. The function is patched inside the EOS module
/// itself, which is located by name once it has been loaded. The game's own call still
/// goes through to the original function.
internal static partial class NativeEos
{
    /// <summary>
    /// The module is looked up by this exact file name, so the hook only goes in once a module with
    /// this name is loaded.
    /// </summary>
    const string EosDll = "EOSSDK-Win64-Shipping.dll";
    public const string V2TKey = "V2T";
    public const string LevelKey = "V2TL";

    const int AtInt64 = 1;
    const int AtString = 3;
    const int Advertise = 1;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int AddAttributeFn(IntPtr handle, IntPtr options);

    /// <summary>
    /// Explicit offsets follow a 64-bit layout: pointers sit on 8-byte boundaries after the leading
    /// int, so the block is 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct AddAttributeOptions
    {
        [FieldOffset(0)]  public int ApiVersion;
        [FieldOffset(8)]  public IntPtr SessionAttribute;
        [FieldOffset(16)] public int AdvertisementType;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    struct AttributeData
    {
        [FieldOffset(0)]  public int ApiVersion;
        [FieldOffset(8)]  public IntPtr Key;
        /// <summary>
        /// AsInt64 and AsUtf8 share offset 16, so only one of them holds the value at a time.
        /// </summary>
        [FieldOffset(16)] public long AsInt64;
        [FieldOffset(16)] public IntPtr AsUtf8;
        [FieldOffset(24)] public int ValueType;
    }

    static NativeHook<AddAttributeFn> _addHook;
    /// <summary>
    /// Kept in a static field so the delegate is not collected while native code still calls
    /// through its function pointer.
    /// </summary>
    static AddAttributeFn _addDetour;
    static bool _installed, _gaveUp;
    static float _nextTry;

    static string _nameKey;
    static IntPtr _v2tKeyUtf8, _levelKeyUtf8;
    static bool _loggedMark, _warnedAdd;
    static string _loggedName;

    /// The key Keepsake sets to the lobby's name, so the browser can show it.
    public static string NameKey => _nameKey ?? "";
    /// The room name before V2T appended its tag, so the browser can show what the host chose.
    public static string LastBareName { get; private set; }

    [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    static extern IntPtr GetModuleHandleW(string name);

    [DllImport("kernel32", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// Called each frame; tries once a second until the hook is in place, then does nothing.
    public static void Tick(float now)
    {
        if (_installed || _gaveUp || now < _nextTry)
        {
            return;
        }
        // Set before the module check, so the lookup is tried at most once a second even while EOS
        // is not loaded.
        _nextTry = now + 1f;

        IntPtr eos = GetModuleHandleW(EosDll);
        if (eos == IntPtr.Zero)
        {
            return; // not loaded yet, EOS initialises a little after us
        }

        try
        {
            Install(eos);
        }
        catch (Exception e)
        {
            // Any failure during Install is final; Tick never retries after this.
            _gaveUp = true;
            MelonLogger.Warning("[browser] could not hook Epic's lobby functions, " +
                                "your lobby will not carry the V2T tag: " + e.Message);
        }
    }

    static void Install(IntPtr eos)
    {
        IntPtr addAddr = GetProcAddress(eos, "EOS_SessionModification_AddAttribute");
        if (addAddr == IntPtr.Zero)
        {
            throw new Exception("EOS_SessionModification_AddAttribute is missing");
        }

        // The game's string, so it is byte-for-byte the key Keepsake uses everywhere.
        try { _nameKey = Il2CppKeepsake.HyperSpace.Online.Epic.Util.EpicOnlineService.PublicSessionNameAttributeName?.ToString(); }
        catch { }
        // Checked before anything is attached, so a missing key throws without leaving a hook in
        // place.
        if (string.IsNullOrEmpty(_nameKey))
        {
            throw new Exception("the game's lobby-name key was not found");
        }

        // Made once here and kept for as long as the hook can use them; nothing in this class
        // frees them.
        _v2tKeyUtf8 = Utf8(V2TKey);
        _levelKeyUtf8 = Utf8(LevelKey);

        _addDetour = AddAttributeDetour;
        _addHook = new NativeHook<AddAttributeFn>(addAddr, Marshal.GetFunctionPointerForDelegate(_addDetour));
        _addHook.Attach();

        // Set only after Attach returns, so a throwing Attach leads to giving up rather than to a
        // false "installed".
        _installed = true;
        if (Prefs.Verbose.Value)
        {
            MelonLogger.Msg($"[browser] Epic lobby hook ready (name key \"{_nameKey}\")");
        }
    }

    static IntPtr Utf8(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        // One extra byte for the terminating zero.
        IntPtr p = Marshal.AllocHGlobal(b.Length + 1);
        Marshal.Copy(b, 0, p, b.Length);
        Marshal.WriteByte(p, b.Length, 0);
        return p;
    }

    /// A copy of the game's own options with our AttributeData substituted, passed on to
    /// the original function. EOS_SessionModification_AddAttribute is 3.11, so the final
    /// member of its options block is AdvertisementType. The SessionAttribute pointer is
    /// only read during this call, so both buffers are freed before we return.
    static int AddCopy(IntPtr handle, AddAttributeOptions opt, AttributeData attr)
    {
        IntPtr attrMem = Marshal.AllocHGlobal(Marshal.SizeOf<AttributeData>());
        IntPtr optsMem = Marshal.AllocHGlobal(Marshal.SizeOf<AddAttributeOptions>());
        try
        {
            Marshal.StructureToPtr(attr, attrMem, false);
            // The attribute must be in unmanaged memory and referenced from the options before the
            // options are marshalled.
            opt.SessionAttribute = attrMem;
            Marshal.StructureToPtr(opt, optsMem, false);
            // The trampoline reaches the original function directly, so this call does not
            // re-enter the detour.
            return _addHook.Trampoline(handle, optsMem);
        }
        finally
        {
            Marshal.FreeHGlobal(optsMem);
            Marshal.FreeHGlobal(attrMem);
        }
    }

    /// <summary>
    /// Zero is reported as success; any other code is logged as its number.
    /// </summary>
    static string Res(int r) => r == 0 ? "ok" : "Epic result " + r;
}
