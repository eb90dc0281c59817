/*
 * Describes San Andreas to the service: its names, the process names it matches (gta_sa and
 * gta-sa), and how it creates a SaSession for an attached process with that game's settings.
 */
using System.Diagnostics;
using GtaTrilogyRpc.Core.Games;

namespace GtaTrilogyRpc.Games.SanAndreas;

public sealed class SanAndreasIntegration : IGameIntegration
{
    public GameId Id => GameId.SanAndreas;

    public string DisplayName => "Grand Theft Auto: San Andreas";

    public string ShortName => "San Andreas";

    public IReadOnlyList<string> ProcessNames { get; } = ["gta_sa", "gta-sa"];

    public IGameSession Attach(Process process, GameSettings settings) => new SaSession(process, settings);
}
