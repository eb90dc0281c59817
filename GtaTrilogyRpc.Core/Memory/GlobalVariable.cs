namespace GtaTrilogyRpc.Core.Memory;

/// <summary>
/// A global variable the game keeps at a fixed address in its executable, given relative to the
/// executable's preferred base, with an optional code site whose 32-bit operand should hold
/// that address.
/// </summary>
public sealed record GlobalVariable(string Name, uint Address, uint? VerifySite = null);
