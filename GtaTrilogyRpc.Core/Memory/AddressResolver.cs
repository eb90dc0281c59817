namespace GtaTrilogyRpc.Core.Memory;

/// <summary>
/// Turns the global-variable table of one supported build into live addresses for one running
/// process.
///
/// When the executable loads at its preferred base every global sits at exactly its table
/// address. When the loader rebases the executable every global shifts by the same delta, which
/// is taken from <see cref="ProcessMemory.MainModuleBase"/>, the base the loader actually used.
///
/// A variable with a <see cref="GlobalVariable.VerifySite"/> is only accepted when the operand at
/// that site holds the expected address; otherwise the executable isn't the version the table was
/// written for and the variable is disabled.
/// </summary>
public sealed class AddressResolver
{
    private readonly ProcessMemory _memory;
    private readonly uint _preferredBase;
    /// <summary>
    /// Failed checks are cached as null too, so a failing variable is checked and warned about only
    /// once.
    /// </summary>
    private readonly Dictionary<string, ulong?> _resolved = [];

    /// <param name="preferredBase">The executable's preferred base address, from its PE header.</param>
    public AddressResolver(ProcessMemory memory, uint preferredBase)
    {
        _memory = memory;
        _preferredBase = preferredBase;
    }

    /// <summary>
    /// The address in the live process of a datum given relative to the preferred base: its
    /// offset from the preferred base is applied to the actual base of the main module.
    /// </summary>
    public ulong Relocate(uint preferredAddress) => _memory.MainModuleBase + (preferredAddress - _preferredBase);

    /// <summary>
    /// Null when the variable's verify site doesn't hold the address this table names — reading
    /// it would then not find the variable. Results are cached per variable name.
    /// </summary>
    public ulong? Resolve(GlobalVariable variable)
    {
        if (_resolved.TryGetValue(variable.Name, out var cached))
        {
            return cached;
        }

        ulong? address = Relocate(variable.Address);

        // Without a recorded site there is nothing to verify, and the address is what the table says.
        if (variable.VerifySite is { } site
            && (!_memory.TryReadUInt32(Relocate(site), out var actual) || actual != (uint)address!.Value))
        {
            Diagnostics.Log.Warn(
                $"Address check failed for {variable.Name}: operand at 0x{site:X} is 0x{actual:X}, " +
                $"expected 0x{address!.Value:X}. Field disabled.");
            // A null address disables the field for the rest of this session, since the cache is
            // never cleared.
            address = null;
        }

        _resolved[variable.Name] = address;
        return address;
    }
}
