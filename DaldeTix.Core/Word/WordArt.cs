/*
 * WordArt presets: twelve base styles followed by many alias names, each equal to one base value.
 */
using System.Text.Json;

namespace DaldeTix.Core.Word;

/// <summary>
/// Several aliases share one value, for example Pearl and Wave3D both equal ClassicOutline.
/// Enum.ToString on such a value may return any of its names, so the names do not round-trip.
/// </summary>
public enum WordArtPresetKind { Rainbow, Gold3D, NeonBlue, ArchWave, SilverOutline, FireSunset, EmeraldGlow, RoyalPurple, ClassicOutline, ShadowBlack, SakuraPink, OceanWave, Gold = Gold3D, ArchCurve = ArchWave, Sunset = FireSunset, Emerald = EmeraldGlow, White_Classic = ClassicOutline, Black_Outline = ShadowBlack, Sakura = SakuraPink, ShadowOutlineFrame = ClassicOutline, GoldGradient = Gold3D, ArchDeep = ArchWave, SilverBox = SilverOutline, SunsetOrange = FireSunset, EmeraldEllipse = EmeraldGlow, HollowWhite = ClassicOutline, BlackEmboss = ShadowBlack, Ocean = NeonBlue, Magma = ArchWave, Chrome = SilverOutline, Inferno = FireSunset, Plasma = RoyalPurple, Pearl = ClassicOutline, Onyx = ShadowBlack, Candy = SakuraPink, Arc = OceanWave, Wave3D = ClassicOutline }
