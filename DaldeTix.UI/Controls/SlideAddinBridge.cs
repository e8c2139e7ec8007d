/*
 * Runs JSON-RPC commands from a PowerPoint add-in against the presentation, which it fetches anew
 * on each call. "ppt.getSlides" reports every slide's title and shape count with 1-based
 * numbering. "ppt.addSlide" appends a titled slide and then invokes the mutation callback. Any
 * other method name is answered with ok.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DaldeTix.Core.Addins;
using DaldeTix.Core.PowerPoint;

namespace DaldeTix.UI.Controls;

/// <summary>
/// PowerPoint 向けアドインの JSON-RPC コマンドを解釈してスライドに反映する。
/// </summary>
public sealed class SlideAddinBridge : IOfficeAddinBridge
{
    private readonly Func<PresentationModel> _presGetter;
    private readonly Func<int> _activeSlideGetter;
    private readonly Action _onMutated;

    public OfficeHostKind HostKind => OfficeHostKind.PowerPoint;

    public SlideAddinBridge(Func<PresentationModel> presGetter, Func<int> activeSlideGetter, Action onMutated)
    {
        _presGetter = presGetter;
        _activeSlideGetter = activeSlideGetter;
        _onMutated = onMutated;
    }

    public Task<object?> HandleRpcAsync(string method, JsonElement args)
    {
        var pres = _presGetter();
        switch (method)
        {
            case "ppt.getSlides":
                var slides = pres.Slides.Select((s, i) => new
                {
                    index = i + 1,
                    title = s.Title,
                    shapeCount = s.Shapes.Count
                }).ToList();
                // The active-slide getter is zero-based; adding 1 puts activeIndex on the same
                // numbering as each slide's index.
                return Task.FromResult<object?>(new { activeIndex = _activeSlideGetter() + 1, slides });

            case "ppt.addSlide":
                // The default title is used both when "title" is missing and when it is JSON null.
                var title = args.TryGetProperty("title", out var tEl) ? (tEl.GetString() ?? "新規スライド") : "新規スライド";
                var slide = new SlideModel { Title = title };
                // The new slide gets one bold 32 pt title shape at fixed coordinates that repeats
                // the slide title.
                slide.Shapes.Add(new SlideShapeModel
                {
                    ShapeKind = Core.Models.ShapeKind.AutoShape,
                    Text = title,
                    Left = 60,
                    Top = 40,
                    Width = 840,
                    Height = 70,
                    FillColorHex = "Transparent",
                    TextColorHex = "1E293B",
                    FontSizePt = 32,
                    IsBold = true
                });
                // The slide is always appended at the end, not after the active slide, and the
                // returned count includes it.
                pres.Slides.Add(slide);
                _onMutated();
                return Task.FromResult<object?>(new { ok = true, count = pres.Slides.Count });

            default:
                return Task.FromResult<object?>(new { ok = true });
        }
    }
}
