/*
 * Keeps per-child internet blocks for native programs as Windows Filtering Platform (WFP) block
 * filters, all owned by one provider and one sublayer that this service creates. Discover and
 * Identify turn an app definition or a chosen EXE into file paths and WFP application IDs. Read
 * lists the live rules only after checking that the provider, the sublayer and every filter match
 * exactly what Add, EnsureObjects and UserDescriptor write. Replace swaps the whole rule set
 * inside one WFP transaction and refuses if the live rules no longer hash to the caller's expected
 * list. Each public entry calls Guard first, and native buffers passed to WFP live in a Memory
 * scope while buffers WFP returns are released with FwpmFreeMemory0.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using SiteToestemming.Core;
namespace SiteToestemming.Service;

sealed class WindowsAppNetworkPlatform(ServiceOptions options) : IAppNetworkPlatform
{
    /// <summary>
    /// The layers a rule may target. Read rejects any filter on another layer, and Add refuses a
    /// rule whose Layer is not in this array.
    /// </summary>
    internal static readonly Guid[] Layers =
    [
        new("c38d57d1-05a7-4c33-904f-7fbceee60e82"),
        new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4"),
        new("e1cd9fe7-f4b5-4273-96c0-592e487b8650"),
        new("a3b42c97-9f04-4672-b87e-cee9c483257f")
    ];
    /// <summary>
    /// Condition field matched against the application ID blob. Read requires each filter to carry
    /// exactly one such condition and one UserCondition.
    /// </summary>
    internal static readonly Guid AppCondition = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    internal static readonly Guid UserCondition = new("af043a0a-b34d-4f86-979c-c90371af6e66");
    /// <summary>
    /// Fixed keys of the provider and sublayer that own every rule. Read, EnsureObjects and
    /// RemoveObjects find these objects by these keys.
    /// </summary>
    private static readonly Guid ProviderKey = new("c325db0e-bde2-4ac6-8cf4-f136b721b087");
    private static readonly Guid SublayerKey = new("d89b39dc-c322-4d81-a965-bd4ffca5d667");
    /// <summary>
    /// Written into the Data blob of the provider, the sublayer and each filter. Read compares it
    /// byte for byte to recognise objects created here.
    /// </summary>
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("SiteToestemming.AppNetwork.v1");
    /// <summary>
    /// Action type written into every filter by Add and required on every filter by Read.
    /// </summary>
    private const uint Block = 4097;
    private const string Name = "SiteToestemming internet-appblokkade";
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmGetAppIdFromFileName0(string path, out nint blob);
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)] private static extern uint FwpmEngineOpen0(string? server, uint authentication, nint identity, nint session, out nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineClose0(nint engine);
    [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref nint pointer);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionBegin0(nint engine, uint flags);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionCommit0(nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmTransactionAbort0(nint engine);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmProviderGetByKey0(nint engine, ref Guid key, out nint provider);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmProviderAdd0(nint engine, ref Provider provider, nint descriptor);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmProviderDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmSubLayerGetByKey0(nint engine, ref Guid key, out nint sublayer);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmSubLayerAdd0(nint engine, ref Sublayer sublayer, nint descriptor);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmSubLayerDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterAdd0(nint engine, ref Filter filter, nint descriptor, out ulong id);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterDeleteByKey0(nint engine, ref Guid key);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterCreateEnumHandle0(nint engine, ref EnumTemplate template, out nint enumeration);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterEnum0(nint engine, nint enumeration, uint requested, out nint entries, out uint count);
    [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterDestroyEnumHandle0(nint engine, nint enumeration);
    /// <summary>
    /// The child's home folder comes from the ProfileList registry entry for the SID. A SID with no
    /// entry, or with no string ProfileImagePath, throws instead of searching an empty path.
    /// </summary>
    public IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid)
    {
        Guard();
        using var profileKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + childSid);
        var home = profileKey?.GetValue("ProfileImagePath") as string ?? throw new InvalidOperationException("Kinderprofiel is niet gevonden.");
        return DiscoverFiles(app, home, [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)]);
    }
    /// <summary>
    /// Only .exe results from AppFileDiscovery are kept. For the "minecraft" app, Java executables
    /// under the profile's .minecraft runtime folder are added as well.
    /// </summary>
    internal static IReadOnlyList<string> DiscoverFiles(NativeAppDefinition app, string home, IReadOnlyList<string> programFolders)
    {
        var found = AppFileDiscovery.Find(app, home, programFolders).Where(p => Path.GetExtension(p).Equals(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
        if (app.Id == "minecraft")
        {
            // Breadth-first walk limited to depth 5, 500 steps and 3 seconds. Steps are counted
            // both when a folder is dequeued and when a child is enqueued, so a runtime folder
            // with 600 subfolders throws while its children are being queued. Exceeding any limit
            // throws instead of returning a partial list.
            var runtime = Path.Combine(home, "AppData", "Roaming", ".minecraft", "runtime");
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((runtime, 0));
            var timer = Stopwatch.StartNew();
            int steps = 0;
            while (queue.TryDequeue(out var current))
            {
                if (++steps > 500 || timer.Elapsed > TimeSpan.FromSeconds(3)) throw new InvalidOperationException("Minecraft-runtime zoeken duurt te lang. Kies de eigen javaw.exe via Netwerkprogramma toevoegen.");
                // Folders that vanished or have a reparse point above them are skipped, so links
                // cannot pull outside folders into the walk.
                if (!Directory.Exists(current.Path) || WindowsFileAppPlatform.HasReparseAncestor(current.Path)) continue;
                // java.exe and javaw.exe are taken only from folders named bin, and each file must
                // itself have no reparse ancestor.
                if (Path.GetFileName(current.Path).Equals("bin", StringComparison.OrdinalIgnoreCase))
                    foreach (var name in new[] { "java.exe", "javaw.exe" }) { var path = Path.Combine(current.Path, name); if (File.Exists(path) && !WindowsFileAppPlatform.HasReparseAncestor(path)) found.Add(path); }
                if (current.Depth < 5)
                    foreach (var child in Directory.EnumerateDirectories(current.Path))
                    {
                        if (++steps > 500 || timer.Elapsed > TimeSpan.FromSeconds(3)) throw new InvalidOperationException("Te veel Minecraft-runtime-mappen; kies de eigen javaw.exe afzonderlijk.");
                        queue.Enqueue((child, current.Depth + 1));
                    }
            }
        }
        // The 256 limit is checked before duplicates are removed. The result is deduplicated and
        // sorted case-insensitively, so the same files always come back in the same order.
        if (found.Count > 256) throw new InvalidOperationException("Te veel netwerkprogramma’s gevonden; kies de EXE afzonderlijk.");
        return found.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Validation runs before Capture from WindowsFileAppPlatform, so a rejected path is never
    /// captured. The WFP application ID is derived last.
    /// </summary>
    public byte[] Identify(string path)
    {
        Guard();
        ValidateExecutable(path);
        new WindowsFileAppPlatform(options).Capture(path);
        return IdentifyFile(path);
    }
    /// <summary>
    /// Checks only the extension, the file name and the full path text, not whether the file
    /// exists. For example, ...\AppData\Roaming\.minecraft\runtime\java-runtime\bin\javaw.exe
    /// passes, while C:\Program Files\Java\bin\javaw.exe throws. Names listed as shared browsers
    /// are always refused.
    /// </summary>
    internal static void ValidateExecutable(string path)
    {
        if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Kies de echte netwerk-EXE, niet een JAR of snelkoppeling.");
        var name = Path.GetFileName(path).ToLowerInvariant();
        if (name is "msedge.exe" or "chrome.exe" or "firefox.exe" or "msedgewebview2.exe") throw new ArgumentException("Gedeelde browsers worden niet als appnetwerkbestand geblokkeerd. Gebruik websitebeheer.");
        if (name is "java.exe" or "javaw.exe" && !Path.GetFullPath(path).Contains(@"\.minecraft\runtime\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(@"Kies alleen Java uit Minecrafts eigen .minecraft\runtime-map; gedeeld Java blijft ongemoeid.");
    }
    internal static byte[] IdentifyFile(string path)
    {
        // The ID blob is allocated by WFP. It is copied into a managed array before the finally
        // block frees it, and a non-zero return throws before any copy is made.
        Check(FwpmGetAppIdFromFileName0(path, out var pointer)); try { return Bytes(Marshal.PtrToStructure<Blob>(pointer)); } finally { FwpmFreeMemory0(ref pointer); }
    }
    /// <summary>
    /// Opens a fresh engine session for each call and closes it when the call returns.
    /// </summary>
    public IReadOnlyList<AppNetworkFilter> Read() { Guard(); using var engine = Open(); return Read(engine.Value); }
    /// <summary>
    /// Compare-and-swap over the whole rule set. Every live rule is deleted and every desired rule
    /// added inside one transaction, so keys can be reused. The transaction is committed only after
    /// every step succeeds and is aborted in finally on any exception.
    /// </summary>
    public void Replace(IReadOnlyList<AppNetworkFilter> expected, IReadOnlyList<AppNetworkFilter> desired)
    {
        // The 20-second budget is checked before each delete and each add. Throwing from CheckTime
        // aborts the transaction, so nothing changes.
        Guard(); if (desired.Count > 2048) throw new InvalidOperationException("Te veel netwerkregels."); using var engine = Open(); Check(FwpmTransactionBegin0(engine.Value, 0)); bool committed = false; var timer = Stopwatch.StartNew(); void CheckTime() { if (timer.Elapsed > TimeSpan.FromSeconds(20)) throw new InvalidOperationException("De netwerkregelwijziging duurt te lang; de Windows-transactie wordt teruggedraaid."); }
        try
        {
            // The live rules are read inside the transaction, so the hash comparison and the
            // changes see the same state.
            var live = Read(engine.Value); if (AppInternetManager.Hash(live) != AppInternetManager.Hash(expected)) throw new InvalidOperationException("Netwerkregels zijn intussen gewijzigd; geen overschrijving.");
            foreach (var rule in live) { CheckTime(); var key = rule.Key; Check(FwpmFilterDeleteByKey0(engine.Value, ref key)); }
            // The provider and sublayer are created only when no live rules existed, because a
            // successful Read with rules means they are already present. An empty desired list
            // removes both, so nothing of this service remains.
            if (desired.Count > 0) { if (live.Count == 0) EnsureObjects(engine.Value); foreach (var rule in desired) { CheckTime(); Add(engine.Value, rule); } }
            else RemoveObjects(engine.Value);
            Check(FwpmTransactionCommit0(engine.Value)); committed = true;
        }
        finally { if (!committed) FwpmTransactionAbort0(engine.Value); }
    }
    /// <summary>
    /// Returns an empty list when the provider lookup gives 0x80320005. Otherwise it validates the
    /// provider, then the sublayer, then every filter of the provider. Any deviation throws instead
    /// of being repaired or skipped.
    /// </summary>
    private static List<AppNetworkFilter> Read(nint engine)
    {
        var providerKey = ProviderKey; var rc = FwpmProviderGetByKey0(engine, ref providerKey, out var providerPointer); if (rc == 0x80320005) return [];
        Check(rc);
        try
        {
            var provider = Marshal.PtrToStructure<Provider>(providerPointer);
            // The provider must keep Flags 1, the service name and the marker exactly as
            // EnsureObjects wrote them.
            if (provider.Flags != 1 || provider.ServiceName != "SiteToestemming" || !Bytes(provider.Data).SequenceEqual(Marker)) throw new InvalidOperationException("De eigen netwerkprovider is gewijzigd of uitgeschakeld.");
        }
        finally { FwpmFreeMemory0(ref providerPointer); }
        // Once the provider exists, the sublayer must exist too. A failed lookup surfaces as a
        // Win32Exception from Check.
        var subKey = SublayerKey; Check(FwpmSubLayerGetByKey0(engine, ref subKey, out var subPointer));
        try
        {
            var sub = Marshal.PtrToStructure<Sublayer>(subPointer); if (sub.Flags != 1 || sub.Provider == nint.Zero || Marshal.PtrToStructure<Guid>(sub.Provider) != ProviderKey || sub.Weight != 32768 || !Bytes(sub.Data).SequenceEqual(Marker)) throw new InvalidOperationException("De eigen netwerkgroep is gewijzigd.");
        }
        finally { FwpmFreeMemory0(ref subPointer); }
        using var memory = new Memory();
        // The template limits enumeration to filters of this provider. The memory holding the
        // provider key outlives the enumeration handle, which is destroyed in the finally below.
        var template = new EnumTemplate { Provider = memory.Struct(ProviderKey), Flags = 0x18, ActionMask = uint.MaxValue };
        Check(FwpmFilterCreateEnumHandle0(engine, ref template, out var enumeration));
        var rules = new List<AppNetworkFilter>();
        try
        {
            uint count;
            // Fetches batches of 128 while full batches keep coming. A last batch of exactly 128
            // costs one more call, which returns zero items.
            do
            {
                Check(FwpmFilterEnum0(engine, enumeration, 128, out var items, out count));
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Same 2048 limit that Replace puts on the desired list.
                        if (rules.Count >= 2048) throw new InvalidOperationException("Te veel regels in de eigen netwerkgroep.");
                        // items points to an array of pointers, one per filter structure.
                        var filter = Marshal.PtrToStructure<Filter>(Marshal.ReadIntPtr(items, i * nint.Size));
                        if (filter.Flags != 1 || filter.Provider == nint.Zero || Marshal.PtrToStructure<Guid>(filter.Provider) != ProviderKey || filter.Sublayer != SublayerKey || !Layers.Contains(filter.Layer) || filter.Action.Type != Block || filter.Action.Key != Guid.Empty || filter.Context.Key != Guid.Empty || filter.Reserved != nint.Zero || filter.ConditionCount != 2 || filter.Conditions == nint.Zero || !Bytes(filter.Data).SequenceEqual(Marker)) throw new InvalidOperationException("Onbekende of gewijzigde netwerkregel; geen blind herstel.");
                        string? user = null; byte[]? appId = null;
                        // Exactly two conditions are accepted, one app and one user, in either
                        // order. A repeated field, another value type or another match type
                        // throws.
                        for (int c = 0; c < 2; c++)
                        {
                            var condition = Marshal.PtrToStructure<Condition>(filter.Conditions + c * Marshal.SizeOf<Condition>());
                            if (condition.Match != 0 || condition.Value.Pointer == nint.Zero) throw new InvalidOperationException("Netwerkvoorwaarde is gewijzigd.");
                            if (condition.Field == AppCondition && condition.Value.Type == 12 && appId == null) appId = Bytes(Marshal.PtrToStructure<Blob>(condition.Value.Pointer));
                            else if (condition.Field == UserCondition && condition.Value.Type == 14 && user == null) user = ParseUser(Bytes(Marshal.PtrToStructure<Blob>(condition.Value.Pointer)));
                            else throw new InvalidOperationException("App-/gebruikersvoorwaarde is gewijzigd.");
                        }
                        // An application ID of zero length also counts as missing.
                        if (user == null || appId == null || appId.Length == 0) throw new InvalidOperationException("Netwerkregel mist app of kinderaccount.");
                        rules.Add(new(filter.Key, filter.Layer, user, appId));
                    }
                }
                finally { if (items != nint.Zero) FwpmFreeMemory0(ref items); }
            } while (count >= 128);
        }
        finally { FwpmFilterDestroyEnumHandle0(engine, enumeration); }
        return rules;
    }
    /// <summary>
    /// Only SIDs that start with S-1-5-21- and are account SIDs are accepted. The result is a
    /// binary descriptor whose DACL holds one allow ACE for that SID with the CC right. ParseUser
    /// rebuilds it to compare against what WFP stores.
    /// </summary>
    internal static byte[] UserDescriptor(string sid)
    {
        if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) || !new SecurityIdentifier(sid).IsAccountSid()) throw new ArgumentException("Ongeldig kinderaccount voor netwerkfilter.");
        var raw = new RawSecurityDescriptor($"D:(A;;CC;;;{sid})"); var bytes = new byte[raw.BinaryLength]; raw.GetBinaryForm(bytes, 0); return bytes;
    }
    internal static string ParseUser(byte[] bytes)
    {
        var raw = new RawSecurityDescriptor(bytes, 0);
        // Requires a single plain allow ACE with mask 1, no ACE flags, no callback and no SACL.
        if (raw.DiscretionaryAcl?.Count != 1 || raw.DiscretionaryAcl[0] is not CommonAce ace || ace.AceType != AceType.AccessAllowed || ace.AceFlags != AceFlags.None || ace.AccessMask != 1 || ace.IsCallback || raw.SystemAcl != null) throw new InvalidOperationException("Netwerkregel heeft geen exclusieve kindervoorwaarde.");
        // Round trip: the descriptor is rebuilt from the extracted SID and compared byte for byte,
        // so any extra owner, group or control bits cause a throw.
        var sid = ace.SecurityIdentifier.Value; if (!bytes.SequenceEqual(UserDescriptor(sid))) throw new InvalidOperationException("Netwerk-kindervoorwaarde is gewijzigd.");
        return sid;
    }
    private static void Add(nint engine, AppNetworkFilter rule)
    {
        // Application IDs must be 2 to 32768 bytes, the same upper bound Bytes enforces when
        // reading. Every buffer in memory stays allocated until FwpmFilterAdd0 returns.
        if (!Layers.Contains(rule.Layer) || rule.AppId.Length is < 2 or > 32768) throw new InvalidOperationException("Ongeldige netwerkregel.");
        using var memory = new Memory(); var appCondition = new Condition { Field = AppCondition, Value = new() { Type = 12, Pointer = memory.Struct(memory.Blob(rule.AppId)) } }; var userCondition = new Condition { Field = UserCondition, Value = new() { Type = 14, Pointer = memory.Struct(memory.Blob(UserDescriptor(rule.ChildSid))) } };
        // Flags, Provider, Data, Sublayer, two conditions and the Block action are exactly the
        // fields Read later demands. Description stays null.
        var filter = new Filter { Key = rule.Key, Display = new Display { Name = Name }, Flags = 1, Provider = memory.Struct(ProviderKey), Data = memory.Blob(Marker), Layer = rule.Layer, Sublayer = SublayerKey, ConditionCount = 2, Conditions = memory.Array([appCondition, userCondition]), Action = new Action { Type = Block } };
        // The returned filter id is discarded. Rules are identified by their Key everywhere else.
        Check(FwpmFilterAdd0(engine, ref filter, memory.Descriptor(), out _));
    }
    private static void EnsureObjects(nint engine)
    {
        // If the provider already exists, this returns without creating the sublayer. A not-found
        // code is mapped to 0 so only other errors throw.
        var providerKey = ProviderKey; var rc = FwpmProviderGetByKey0(engine, ref providerKey, out var pointer); if (rc == 0) { FwpmFreeMemory0(ref pointer); return; } Check(rc == 0x80320005 ? 0 : rc); using var memory = new Memory();
        var provider = new Provider { Key = ProviderKey, Display = new Display { Name = Name }, Flags = 1, Data = memory.Blob(Marker), ServiceName = "SiteToestemming" }; Check(FwpmProviderAdd0(engine, ref provider, memory.Descriptor()));
        // Weight 32768 and the marker must match the checks in Read, or the next Read will throw.
        var sub = new Sublayer { Key = SublayerKey, Display = new Display { Name = Name }, Flags = 1, Provider = memory.Struct(ProviderKey), Data = memory.Blob(Marker), Weight = 32768 }; Check(FwpmSubLayerAdd0(engine, ref sub, memory.Descriptor()));
    }
    private static void RemoveObjects(nint engine)
    {
        // Does nothing if the provider is missing. The sublayer is deleted before the provider
        // because the sublayer refers to the provider.
        var providerKey = ProviderKey; var rc = FwpmProviderGetByKey0(engine, ref providerKey, out var pointer); if (rc == 0x80320005) return; Check(rc); FwpmFreeMemory0(ref pointer); var subKey = SublayerKey; Check(FwpmSubLayerDeleteByKey0(engine, ref subKey)); Check(FwpmProviderDeleteByKey0(engine, ref providerKey));
    }
    private void Guard()
    {
        using var logon = WindowsIdentity.GetCurrent();
        // Both conditions must hold: the service runs as SYSTEM and uses the default data
        // directory. Otherwise this throws before any registry, file or WFP access.
        if (!options.UsesDefaultDataDirectory || !logon.IsSystem) throw new InvalidOperationException("Netwerkregels mogen alleen vanuit de geïnstalleerde Windows-service worden beheerd.");
    }
    private static Engine Open()
    {
        // A null server name opens the local engine. The wrapper closes the handle when disposed.
        Check(FwpmEngineOpen0(null, 10, nint.Zero, nint.Zero, out var pointer)); return new(pointer);
    }
    /// <summary>
    /// Any non-zero return becomes a Win32Exception whose message carries the code as eight hex
    /// digits.
    /// </summary>
    private static void Check(uint error) { if (error != 0) throw new Win32Exception(unchecked((int)error), $"Windows-netwerkfilter fout 0x{error:X8}."); }
    /// <summary>
    /// Rejects blobs larger than 32768 bytes or with a size but no data pointer. A size of 0 yields
    /// an empty array without reading memory.
    /// </summary>
    private static byte[] Bytes(Blob blob) { if (blob.Size > 32768 || (blob.Size > 0 && blob.Data == nint.Zero)) throw new InvalidOperationException("Ongeldige netwerkfiltergegevens."); var bytes = new byte[(int)blob.Size]; if (bytes.Length > 0) Marshal.Copy(blob.Data, bytes, 0, bytes.Length); return bytes; }
    private sealed class Engine(nint handle) : IDisposable { public nint Value => handle; public void Dispose() => FwpmEngineClose0(handle); }
    /// <summary>
    /// Records every AllocHGlobal and frees them all together on Dispose. Pointers it returns,
    /// including those nested inside Blob or Struct results, must not be used after the scope ends.
    /// </summary>
    private sealed class Memory : IDisposable
    {
        private readonly List<nint> _allocations = [];
        private nint Allocate(int size) { var pointer = Marshal.AllocHGlobal(size); _allocations.Add(pointer); return pointer; }
        public nint Struct<T>(T value) where T : struct { var pointer = Allocate(Marshal.SizeOf<T>()); Marshal.StructureToPtr(value, pointer, false); return pointer; }
        /// <summary>
        /// A zero-length blob still gets an allocation, which is freed on Dispose like the others.
        /// </summary>
        public Blob Blob(byte[] bytes) { var pointer = Allocate(bytes.Length); if (bytes.Length > 0) Marshal.Copy(bytes, 0, pointer, bytes.Length); return new() { Size = (uint)bytes.Length, Data = pointer }; }
        /// <summary>
        /// Items are packed back to back at their marshalled size, as Read expects when it steps
        /// through conditions.
        /// </summary>
        public nint Array<T>(T[] items) where T : struct { var size = Marshal.SizeOf<T>(); var pointer = Allocate(size * items.Length); for (int i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], pointer + i * size, false); return pointer; }
        /// <summary>
        /// The descriptor gives SYSTEM full access and built-in administrators read access, with
        /// the DACL protected. Only the data pointer is returned, and its buffer lives as long as
        /// this Memory.
        /// </summary>
        public nint Descriptor() { var raw = new RawSecurityDescriptor("O:SYG:SYD:P(A;;GA;;;SY)(A;;GR;;;BA)"); var bytes = new byte[raw.BinaryLength]; raw.GetBinaryForm(bytes, 0); return Blob(bytes).Data; }
        public void Dispose() { foreach (var pointer in _allocations) Marshal.FreeHGlobal(pointer); }
    }
    internal struct Blob { public uint Size; public nint Data; }
    internal struct Display { [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string Description; }
    /// <summary>
    /// Explicit 16-byte layout with the type at offset 0 and the pointer at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] internal struct Value { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public nint Pointer; }
    internal struct Condition { public Guid Field; public uint Match; public Value Value; }
    internal struct Action { public uint Type; public Guid Key; }
    /// <summary>
    /// Key and Raw overlap at offset 0. Read requires Key to be empty.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] internal struct ContextUnion { [FieldOffset(0)] public Guid Key; [FieldOffset(0)] public ulong Raw; }
    internal struct Provider { public Guid Key; public Display Display; public uint Flags; public Blob Data; [MarshalAs(UnmanagedType.LPWStr)] public string? ServiceName; }
    internal struct Sublayer { public Guid Key; public Display Display; public uint Flags; public nint Provider; public Blob Data; public ushort Weight; }
    /// <summary>
    /// Field order must stay as written, because PtrToStructure and FwpmFilterAdd0 read and write
    /// this layout in sequence.
    /// </summary>
    internal struct Filter { public Guid Key; public Display Display; public uint Flags; public nint Provider; public Blob Data; public Guid Layer; public Guid Sublayer; public Value Weight; public uint ConditionCount; public nint Conditions; public Action Action; public ContextUnion Context; public nint Reserved; public ulong Id; public Value EffectiveWeight; }
    internal struct EnumTemplate { public nint Provider; public Guid Layer; public uint Type; public uint Flags; public nint ContextTemplate; public uint ConditionCount; public nint Conditions; public uint ActionMask; public nint Callout; }
}
