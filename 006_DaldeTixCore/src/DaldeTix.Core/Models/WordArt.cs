using System.Text.Json;

namespace DaldeTix.Core.Word;

public enum WordArtPresetKind { Rainbow, Gold3D, NeonBlue, ArchWave, SilverOutline, FireSunset, EmeraldGlow, RoyalPurple, ClassicOutline, ShadowBlack, SakuraPink, OceanWave }
