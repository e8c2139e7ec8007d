using DaldeTix.Core.Models;

namespace DaldeTix.Core.PowerPoint;

public enum SlideThemeKind { ClassicOffice, DarkSlate, OceanBlue, WarmSunset, Emerald, Violet, MinimalGray, RoyalGold }
