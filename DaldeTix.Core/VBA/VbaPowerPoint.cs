/*
 * Exposes a presentation model to VBA scripts through three IVbaObject wrappers: the presentation,
 * its slide collection and a single slide. Each wrapper holds a reference to the live model, so
 * member sets and Add write straight into PresentationModel and SlideModel. New wrappers are built
 * on every access and keep no state of their own. Member names are matched regardless of case, and
 * the indexes scripts see are 1-based while the slide list is 0-based.
 */
using DaldeTix.Core.PowerPoint;

namespace DaldeTix.Core.VBA;

// ---------- Presentation ----------

public sealed class VbaPresentation : IVbaObject
{
    public PresentationModel Presentation { get; }

    public VbaPresentation(PresentationModel pres) { Presentation = pres; }

    /// <summary>
    /// Unknown member names yield null rather than an error; Slides returns a fresh collection
    /// wrapper over the same slide list.
    /// </summary>
    public object? GetMember(string name) => name.ToUpperInvariant() switch
    {
        "NAME" or "TITLE" => Presentation.Title,
        "SLIDES" => new VbaSlides(Presentation),
        _ => null,
    };

    public void SetMember(string name, object? value)
    {
        if (name.Equals("Title", StringComparison.OrdinalIgnoreCase))
            Presentation.Title = VbaValueHelper.ToStr(value);
    }

    /// <summary>
    /// Slides(i) called as a method is routed to the collection's Item, so it returns the i-th
    /// slide (1-based) or null when out of range.
    /// </summary>
    public object? InvokeMethod(string name, List<object?> args)
        => name.Equals("Slides", StringComparison.OrdinalIgnoreCase) ? new VbaSlides(Presentation).InvokeMethod("Item", args) : null;
    public object? GetDefaultValue() => Presentation.Title;
    public void SetDefaultValue(object? value) { }
}

public sealed class VbaSlides : IVbaObject, IEnumerable<VbaSlide>
{
    private readonly PresentationModel _pres;

    public VbaSlides(PresentationModel pres) { _pres = pres; }

    public object? GetMember(string name)
        => name.Equals("Count", StringComparison.OrdinalIgnoreCase) ? _pres.Slides.Count : null;

    public void SetMember(string name, object? value) { }

    public object? InvokeMethod(string name, List<object?> args)
    {
        if (name.Equals("Item", StringComparison.OrdinalIgnoreCase) && args.Count > 0)
        {
            // Script indexes are 1-based: Item(1) gives idx 0, while Item(0) or an index past the
            // count falls through to null.
            var idx = VbaValueHelper.ToInt(args[0]) - 1;
            if (idx >= 0 && idx < _pres.Slides.Count)
                return new VbaSlide(_pres.Slides[idx], idx + 1);
        }
        if (name.Equals("Add", StringComparison.OrdinalIgnoreCase))
        {
            // The default title is a fixed prefix plus the new slide's 1-based number; with 3
            // slides already present it ends in 4.
            var slide = new SlideModel { Title = $"スライド {_pres.Slides.Count + 1}" };
            _pres.Slides.Add(slide);
            // After the Add, Count equals the new slide's 1-based index, which is what the wrapper
            // reports as SlideIndex.
            return new VbaSlide(slide, _pres.Slides.Count);
        }
        return null;
    }

    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }

    /// <summary>
    /// Enumeration numbers slides from 1, so each VbaSlide reports the same SlideIndex that Item
    /// would give.
    /// </summary>
    public IEnumerator<VbaSlide> GetEnumerator()
        => _pres.Slides.Select((s, i) => new VbaSlide(s, i + 1)).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class VbaSlide : IVbaObject
{
    private readonly SlideModel _slide;
    /// <summary>
    /// 1-based position captured at creation; it is not recomputed if slides are later added or
    /// removed.
    /// </summary>
    private readonly int _index;

    public VbaSlide(SlideModel slide, int index) { _slide = slide; _index = index; }

    public object? GetMember(string name) => name.ToUpperInvariant() switch
    {
        "SLIDEINDEX" => _index,
        "NAME" or "TITLE" => _slide.Title,
        "NOTES" => _slide.Notes,
        "BACKGROUNDCOLOR" => _slide.BackgroundColorHex,
        "SHAPES" => new VbaSlideShapes(_slide),
        _ => null,
    };

    public void SetMember(string name, object? value)
    {
        switch (name.ToUpperInvariant())
        {
            case "NAME" or "TITLE": _slide.Title = VbaValueHelper.ToStr(value); break;
            case "NOTES": _slide.Notes = VbaValueHelper.ToStr(value); break;
            // A leading # is stripped, so "#FF0000" and "FF0000" store the same value.
            case "BACKGROUNDCOLOR": _slide.BackgroundColorHex = VbaValueHelper.ToStr(value).TrimStart('#'); break;
        }
    }

    public object? InvokeMethod(string name, List<object?> args)
        => name.Equals("Shapes", StringComparison.OrdinalIgnoreCase) ? new VbaSlideShapes(_slide).InvokeMethod("Item", args) : null;
    public object? GetDefaultValue() => _slide.Title;
    public void SetDefaultValue(object? value) { }
}
