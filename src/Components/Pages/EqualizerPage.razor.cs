/*
 * Renders the equalizer page as a hand-built render tree and routes each slider and toggle change
 * both into the shared EqState service and out to the JavaScript audio engine under
 * window.nuages.player. Each handler parses or flips a value, stores it in EqState, saves, then
 * sends only that one parameter to the engine, while ApplyAllAsync pushes the whole EqState
 * snapshot after the first render, on reset and whenever EqState raises Changed. Built-in and
 * custom presets come from EqPresetService, and the page can save the current settings under a
 * typed name or delete a custom preset. Order matters: state is loaded and Changed subscribed in
 * OnInitialized, the canvas visualizer is opened only once the first render has produced its
 * canvas, and disposal unsubscribes and closes it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/eq")]
public class EqualizerPage : PageBase, IAsyncDisposable
{
    /// <summary>
    /// Chooses the limiter badge's text and style in RenderVisualizer, "Clipping" when true and "No
    /// clip" when false.
    /// </summary>
    private bool _clipping;

    [Inject] private EqStateService EqState { get; set; } = default!;
    [Inject] private EqPresetService EqPresets { get; set; } = default!;

    // 10 band centre frequencies used to position the band columns (Hz)
    private static readonly double[] BandFreqs =
        [32, 64, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// Both services are loaded before Changed is subscribed, so the first render reads the loaded
    /// values.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        HideTopSearch();
        EqState.Load();
        EqPresets.Load();
        EqState.Changed += OnEqChanged;
    }

    /// <summary>
    /// The canvas with id eq-canvas-big exists in the DOM only after the first render, so the
    /// engine is attached here and not in OnInitialized.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        if (firstRender)
        {
            // Mirrors RenderVisualizer, which omits the canvas when AudioFxUnavailable is set, so
            // openEq is only asked for a canvas that was rendered.
            if (!Player.AudioFxUnavailable)
                await Js.InvokeVoidAsync("window.nuages.player.openEq", "eq-canvas-big");
            // Pushes the full loaded state once, so the engine matches what the sliders show even
            // if no control is touched.
            await ApplyAllAsync();
        }
    }

    /// <summary>
    /// Changed may be raised outside this component's event handlers, so the work is marshalled
    /// onto the renderer's context with InvokeAsync before touching JS interop or calling
    /// StateHasChanged.
    /// </summary>
    private void OnEqChanged()
    {
        InvokeAsync(async () =>
        {
            await ApplyAllAsync();
            HideTopSearch();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Sends every setting at once as EqState.Snapshot(), unlike the handlers below, which each
    /// send a single parameter.
    /// </summary>
    private async Task ApplyAllAsync()
    {
        await Js.InvokeVoidAsync("window.nuages.player.applyEq", EqState.Snapshot());
    }

    /// <summary>
    /// Range inputs send their value as text with a '.' decimal, so parsing uses the invariant
    /// culture; text that does not parse returns early and leaves both EqState and the engine
    /// unchanged.
    /// </summary>
    private async Task OnBandChange(int band, ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var gain)) return;
        // band is the column index from RenderBands, 0 to 9, matching BandFreqs and the
        // EqStateService label arrays.
        EqState.Gains[band] = gain;
        // Slider handlers run on every oninput event while dragging, and each one calls
        // SaveDebounced, whereas the two toggles call SaveAll.
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setEqBand", band, gain);
        StateHasChanged();
    }

    /// <summary>
    /// Same parse, store, save and push sequence as OnBandChange, applied to the pre-gain level in
    /// dB.
    /// </summary>
    private async Task OnPreGainChange(ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return;
        EqState.PreGainDb = val;
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setPreGain", val);
        StateHasChanged();
    }

    /// <summary>
    /// Same sequence for the low-cut frequency, which the slider keeps between 20 and 500 Hz.
    /// </summary>
    private async Task OnHpfChange(ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return;
        EqState.HpfFreq = val;
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setHpf", val);
        StateHasChanged();
    }

    /// <summary>
    /// Same sequence for the high-cut frequency, which the slider keeps between 4000 and 20000 Hz.
    /// </summary>
    private async Task OnLpfChange(ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return;
        EqState.LpfFreq = val;
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setLpf", val);
        StateHasChanged();
    }

    /// <summary>
    /// A single click flips the flag, saves with SaveAll, and the next render shows or hides the
    /// Ceiling and Release rows and the visualizer badge.
    /// </summary>
    private async Task OnLimiterToggle()
    {
        EqState.LimiterEnabled = !EqState.LimiterEnabled;
        EqState.SaveAll();
        await Js.InvokeVoidAsync("window.nuages.player.setLimiterEnabled", EqState.LimiterEnabled);
        StateHasChanged();
    }

    /// <summary>
    /// Same sequence for the limiter ceiling in dBFS, slider range -24 to 0.
    /// </summary>
    private async Task OnLimiterCeilChange(ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return;
        EqState.LimiterCeilingDb = val;
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setLimiterCeiling", val);
        StateHasChanged();
    }

    /// <summary>
    /// Same sequence for the release value, slider range 0.01 to 1; the row shows it as
    /// milliseconds.
    /// </summary>
    private async Task OnLimiterReleaseChange(ChangeEventArgs e)
    {
        if (!float.TryParse(e.Value?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return;
        EqState.LimiterRelease = val;
        EqState.SaveDebounced();
        await Js.InvokeVoidAsync("window.nuages.player.setLimiterRelease", val);
        StateHasChanged();
    }

    // Toggle gain compensation that offsets the peak band boost and push it to the engine.
    private async Task ToggleAutoComp()
    {
        // AutoCompDb being nonzero is what marks the toggle as ON, both here and in
        // RenderAdvanced.
        if (EqState.AutoCompDb != 0f)
        {
            EqState.AutoCompDb = 0f;
        }
        else
        {
            // The offset is the negated largest band gain: with a peak of +4.5 dB it becomes -4.5;
            // if no band is above 0 it stays 0, so the toggle still reads OFF.
            var maxGain = EqState.Gains.Max();
            EqState.AutoCompDb = maxGain > 0f ? -maxGain : 0f;
        }
        EqState.SaveAll();
        await Js.InvokeVoidAsync("window.nuages.player.setAutoGainComp", EqState.AutoCompDb);
        StateHasChanged();
    }

    /// <summary>
    /// The whole state is pushed after Reset, because Reset changes every setting at once.
    /// </summary>
    private async Task ResetAsync()
    {
        EqState.Reset();
        await ApplyAllAsync();
        StateHasChanged();
    }

    // ── Preset methods ────────────────────────────────────────────────────────

    private void ApplyPreset(EqPreset preset)
    {
        // EqPresetService applies the preset; this page makes no engine call of its own here.
        EqPresets.Apply(preset);
        StateHasChanged();
    }

    /// <summary>
    /// Bound to the preset name text box; SavePreset clears it after a successful save.
    /// </summary>
    private string _newPresetName = "";

    private void SavePreset()
    {
        // Blank or whitespace-only names are ignored, matching the disabled state of the save
        // button; the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(_newPresetName)) return;
        EqPresets.SaveCustom(_newPresetName.Trim());
        _newPresetName = "";
        StateHasChanged();
    }

    private void DeletePreset(string name)
    {
        EqPresets.DeleteCustom(name);
        StateHasChanged();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static double BandLeftPercent(int band) =>
        Math.Log(BandFreqs[band] / 20.0) / Math.Log(1100.0) * 100.0;

    /// <summary>
    /// Zero shows as "0", positives get an explicit sign and one decimal, e.g. 3 gives "+3.0" and
    /// -2.5 gives "-2.5".
    /// </summary>
    private static string FormatGain(float g)
    {
        return g == 0f ? "0" : g > 0f ? $"+{g:F1}" : g.ToString("F1");
    }

    /// <summary>
    /// Below 1000 Hz shows whole hertz, e.g. 800 gives "800 Hz"; from 1000 up it shows kilohertz
    /// with one decimal, e.g. 12000 gives "12.0 kHz".
    /// </summary>
    private static string FormatFreq(float hz) =>
        hz < 1000 ? $"{hz:F0} Hz" : $"{hz / 1000f:F1} kHz";

    /// <summary>
    /// Picks a positive or negative modifier class from the band's gain sign, and no modifier when
    /// the gain is exactly 0; SliderClass below does the same for the slider.
    /// </summary>
    private string GainLabelClass(int band) =>
        EqState.Gains[band] > 0f ? "eq-page__gain-label--pos" :
        EqState.Gains[band] < 0f ? "eq-page__gain-label--neg" : "";

    private string SliderClass(int band) =>
        EqState.Gains[band] > 0f ? "eq-page__slider--pos" :
        EqState.Gains[band] < 0f ? "eq-page__slider--neg" : "";

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page");

        // Each section is wrapped in its own region so the helper methods can number their frames
        // from 0 without clashing with one another.
        builder.OpenRegion(2);
        RenderVisualizer(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderBands(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderAdvanced(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderBuiltInPresets(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderCustomPresets(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// When audio effects are unavailable only an explanatory note is rendered, and no canvas,
    /// which is why OnAfterRenderAsync skips openEq in that case.
    /// </summary>
    private void RenderVisualizer(RenderTreeBuilder builder)
    {
        if (Player.AudioFxUnavailable)
        {
            builder.AddMarkupContent(0,
                "<div class=\"eq-page__drm-note\">🔒 The visualizer is unavailable for DRM tracks — they decode in a protected " +
                "pipeline, so the audio can't be analysed. EQ settings below still apply to your " +
                "other (non-DRM) tracks.</div>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "eq-page__viz-wrap");
        builder.AddMarkupContent(3, "<canvas id=\"eq-canvas-big\" class=\"eq-page__canvas\"></canvas>");
        // The clip badge is shown only while the limiter is enabled.
        if (EqState.LimiterEnabled)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "eq-page__noclip " + (_clipping ? "eq-page__noclip--clip" : ""));
            builder.AddContent(6, _clipping ? "Clipping" : "No clip");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderBands(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__section");
        builder.AddMarkupContent(2, "<span class=\"eq-page__section-label\">EQ BANDS</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "eq-page__bands");

        // One column is built per entry in BandFreqs; each iteration reuses the same sequence
        // numbers, so columns are matched by position when re-rendering.
        for (var b = 0; b < BandFreqs.Length; b++)
        {
            // The loop variable is copied so each oninput lambda captures its own band index;
            // capturing b itself would leave every closure seeing the final value, 10, which is
            // past the end of Gains.
            var band = b;
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "eq-page__band");
            // Places the column on a log frequency axis where 20 Hz is 0% and 22000 Hz (20 × 1100)
            // is 100%; for 1000 Hz, ln(50) / ln(1100) ≈ 3.912 / 7.003 ≈ 55.86%, written with
            // invariant formatting so the CSS always uses a '.' decimal.
            builder.AddAttribute(7, "style",
                "left:" + BandLeftPercent(band).ToString("F2", CultureInfo.InvariantCulture) + "%");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "eq-page__gain-label " + GainLabelClass(band));
            builder.AddContent(10, FormatGain(EqState.Gains[band]));
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "eq-page__slider-wrap");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "type", "range");
            builder.AddAttribute(15, "class", "eq-page__slider " + SliderClass(band));
            // The slider range of ±12 dB in 0.5 steps limits what OnBandChange can receive from
            // this control.
            builder.AddAttribute(16, "min", "-12");
            builder.AddAttribute(17, "max", "12");
            builder.AddAttribute(18, "step", "0.5");
            builder.AddAttribute(19, "value", EqState.Gains[band].ToString("F1", CultureInfo.InvariantCulture));
            builder.AddAttribute(20, "title",
                EqStateService.BandNames[band] + " (" + EqStateService.FreqLabels[band] + ")");
            // oninput, not onchange, so gains are applied live while the thumb is being dragged.
            builder.AddAttribute(21, "oninput",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnBandChange(band, e)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "eq-page__freq-label");
            builder.AddContent(24, EqStateService.FreqLabels[band]);
            builder.CloseElement();

            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "eq-page__desc-label");
            builder.AddContent(27, EqStateService.BandNames[band]);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAdvanced(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__section");
        builder.AddMarkupContent(2, "<span class=\"eq-page__section-label\">FILTERS &amp; GAIN STAGING</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "eq-page__advanced");

        // Frequencies are cast to int for both the slider value and the label, so a stored 37.6
        // shows as 37 Hz.
        RenderSliderRow(builder, 5, "Low Cut", "Removes bass below", "20", "500", "5",
            (int)EqState.HpfFreq, OnHpfChange, $"{(int)EqState.HpfFreq} Hz");

        RenderSliderRow(builder, 6, "High Cut", "Removes treble above", "4000", "20000", "100",
            (int)EqState.LpfFreq, OnLpfChange, FormatFreq(EqState.LpfFreq));

        // Pre-gain shows as signed dB, e.g. 2 becomes "+2.0 dB".
        RenderSliderRow(builder, 7, "Pre-Gain", "Input level before EQ", "-12", "12", "0.5",
            EqState.PreGainDb.ToString("F1", CultureInfo.InvariantCulture), OnPreGainChange,
            FormatGain(EqState.PreGainDb) + " dB");

        // Auto gain compensation
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "eq-page__adv-row eq-page__adv-row--toggle");
        RenderRowMeta(builder, 10, "Auto Comp", "Offset peak EQ boost");
        builder.OpenElement(11, "button");
        // ON and OFF are derived from AutoCompDb rather than a separate flag, so a computed offset
        // of 0 leaves the toggle OFF.
        builder.AddAttribute(12, "class", "eq-page__toggle " + (EqState.AutoCompDb != 0f ? "eq-page__toggle--on" : ""));
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoComp));
        builder.AddContent(14, EqState.AutoCompDb != 0f ? "ON" : "OFF");
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "eq-page__adv-val eq-page__adv-val--hint");
        builder.AddContent(17, EqState.AutoCompDb != 0f ? $"{EqState.AutoCompDb:F1} dB offset" : "no boost to offset");
        builder.CloseElement();
        builder.CloseElement();

        // Limiter
        var ceiling = EqState.LimiterCeilingDb.ToString("F1", CultureInfo.InvariantCulture);
        // The ceiling string built just above is shared by this row's badge and the Ceiling
        // slider, so both show the same one-decimal text.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "eq-page__adv-row eq-page__adv-row--toggle");
        RenderRowMeta(builder, 20, "Limiter", "Brick-wall anti-clip");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "eq-page__toggle " + (EqState.LimiterEnabled ? "eq-page__toggle--on" : ""));
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLimiterToggle));
        builder.AddContent(24, EqState.LimiterEnabled ? "ON" : "OFF");
        builder.CloseElement();
        if (EqState.LimiterEnabled)
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "eq-page__adv-val");
            builder.AddContent(27, ceiling + " dBFS");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The Ceiling and Release sliders exist only while the limiter is on; turning it off
        // removes them from the page but leaves their stored values unchanged.
        if (EqState.LimiterEnabled)
        {
            RenderSliderRow(builder, 28, "Ceiling", "Limit threshold", "-24", "0", "0.5",
                ceiling, OnLimiterCeilChange, ceiling + " dBFS");

            // Release is shown in milliseconds by truncation: 0.25 gives "250 ms".
            RenderSliderRow(builder, 29, "Release", "Recovery speed", "0.01", "1", "0.01",
                EqState.LimiterRelease.ToString("F2", CultureInfo.InvariantCulture), OnLimiterReleaseChange,
                $"{(int)(EqState.LimiterRelease * 1000f)} ms");
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "eq-page__adv-footer");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "eq-page__reset-all-btn");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(35, "Reset All");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one labelled range row inside a region keyed by sequence, so callers pass a distinct
    /// number per row; value is passed as an object so callers can give an int or preformatted
    /// text.
    /// </summary>
    private void RenderSliderRow(RenderTreeBuilder builder, int sequence, string label, string description,
        string min, string max, string step, object value, Func<ChangeEventArgs, Task> onInput, string display)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__adv-row");
        RenderRowMeta(builder, 2, label, description);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "range");
        builder.AddAttribute(5, "class", "eq-page__adv-slider");
        builder.AddAttribute(6, "min", min);
        builder.AddAttribute(7, "max", max);
        builder.AddAttribute(8, "step", step);
        builder.AddAttribute(9, "value", value);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "eq-page__adv-val");
        builder.AddContent(13, display);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it reads no page state; the region lets it be called from both slider rows
    /// and toggle rows with its own 0-based numbering.
    /// </summary>
    private static void RenderRowMeta(RenderTreeBuilder builder, int sequence, string label, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__adv-meta");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "eq-page__adv-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "eq-page__adv-desc");
        builder.AddContent(7, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderBuiltInPresets(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__section");
        builder.AddMarkupContent(2, "<span class=\"eq-page__section-label\">BUILT-IN PRESETS</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "eq-page__presets");
        // Active state is decided by name equality with ActivePresetName, so a custom preset
        // sharing a built-in's name would highlight both.
        foreach (var p in EqPresetService.BuiltIn)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class",
                "eq-page__preset-btn " + (EqPresets.ActivePresetName == p.Name ? "eq-page__preset-btn--active" : ""));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyPreset(p)));
            builder.AddContent(8, p.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCustomPresets(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eq-page__section");
        builder.AddMarkupContent(2, "<span class=\"eq-page__section-label\">MY PRESETS</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "eq-page__presets");
        // Each custom preset is a clickable chip that applies it, with a nested delete button.
        foreach (var p in EqPresets.CustomPresets)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class",
                "eq-page__custom-chip " + (EqPresets.ActivePresetName == p.Name ? "eq-page__custom-chip--active" : ""));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyPreset(p)));
            builder.AddContent(8, p.Name);
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "eq-page__custom-chip-del");
            builder.AddAttribute(11, "title", "Delete");
            // Stops the delete click from bubbling to the chip, whose own onclick would otherwise
            // apply the preset being deleted.
            builder.AddEventStopPropagationAttribute(12, "onclick", true);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePreset(p.Name)));
            builder.AddContent(14, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "eq-page__save-row");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "class", "eq-page__preset-name-input");
        builder.AddAttribute(19, "id", "eq-preset-name");
        builder.AddAttribute(20, "name", "eq-preset-name");
        builder.AddAttribute(21, "type", "text");
        builder.AddAttribute(22, "placeholder", "Preset name…");
        builder.AddAttribute(23, "maxlength", "32");
        // The binder writes each keystroke into _newPresetName, and SetUpdatesAttributeName tells
        // the renderer that this handler updates value, so the box and the field stay in step.
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_newPresetName));
        builder.AddAttribute(25, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _newPresetName = value, _newPresetName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "eq-page__save-btn");
        // A false value makes Blazor omit the disabled attribute entirely, so the button is
        // enabled once any non-blank name is typed.
        builder.AddAttribute(28, "disabled", string.IsNullOrWhiteSpace(_newPresetName));
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePreset));
        builder.AddContent(30, "+ Save current as preset");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // ── Disposal ──────────────────────────────────────────────────────────────

    public override void Dispose()
    {
        // Unsubscribing prevents OnEqChanged from running against a page that has been torn down.
        EqState.Changed -= OnEqChanged;
        base.Dispose();
    }

    /// <summary>
    /// Runs Dispose first to drop the event subscription, then asks the engine to release the
    /// canvas.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Any exception from the interop call is swallowed, so a failed closeEq during teardown,
        // for instance after the circuit has disconnected, does not escape disposal.
        try { await Js.InvokeVoidAsync("window.nuages.player.closeEq", "eq-canvas-big"); }
        catch { }
    }
}
