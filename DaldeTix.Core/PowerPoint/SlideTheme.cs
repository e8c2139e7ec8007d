/*
 * Slide color themes: the eight base values come first, and every later name aliases one of them,
 * sharing its number.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.PowerPoint;

public enum SlideThemeKind { ClassicOffice, DarkSlate, OceanBlue, WarmSunset, Emerald, Violet, MinimalGray, RoyalGold, DarkProfessional = DarkSlate, IndigoDark = OceanBlue, SunsetOrange = WarmSunset, EmeraldGreen = Emerald, VioletPurple = Violet, GoldenYellow = RoyalGold, Dark = DarkSlate, Sky = OceanBlue, Amber = WarmSunset, Monochrome = MinimalGray, Retro = RoyalGold }
