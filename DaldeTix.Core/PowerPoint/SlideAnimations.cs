/*
 * Slide element animation and slide transition kinds; DisplayAtOnce shares None's value.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.PowerPoint;

public enum AnimationTypeKind { None, Fade, FlyIn, Zoom, Wipe, Appear, DisplayAtOnce = None }
public enum SlideTransitionKind { None, Fade, Push, Wipe, Split, Zoom, Cover }
