/*
 * Drives Windows Image Acquisition scanners through late-bound COM: it lists devices, reads what a
 * device offers, and runs scans. Each public entry point hands its work to RunSta, which runs it
 * on a new background STA thread and completes a Task with the result or an exception. A scan
 * connects by device ID, selects the paper source, and then ConfigureItem sets intent, snapped
 * resolution and extents on the first item before the Transfer calls repeat. Each page goes
 * through a temporary BMP file, gets the configured DPI from WithDpi, is adjusted by ImageAdjust
 * and is reported through IProgress. Properties are found by numeric ID and written via TrySet, so
 * a rejected or missing property never stops a scan.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Scany.Scanning;

/// <summary>
/// Talks to the scanner through Windows Image Acquisition.
///
/// The WIA type library ships no managed assemblies, so the objects here are
/// driven through IDispatch via COM late binding. Each call runs on its own STA
/// thread, which is what WIA requires.
/// </summary>
public static class WiaScanner
{
    // Device types
    private const int ScannerDeviceType = 1;
    /// <summary>
    /// The format ID passed to item.Transfer; the returned image is saved with a .bmp extension and
    /// decoded by WPF.
    /// </summary>
    private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

    // Device properties
    private const int DocumentHandlingCapabilities = 3086;
    /// <summary>
    /// Written in ScanAsync to choose glass, feeder or feeder plus duplex.
    /// </summary>
    private const int DocumentHandlingSelect = 3088;
    /// <summary>
    /// Set to 1 whenever a feeder source is used, so each Transfer call returns one page.
    /// </summary>
    private const int Pages = 3096;

    // DocumentHandlingSelect flags
    private const int FeederFlag = 1; //  WIA_DPS_FEEDER
    private const int FlatbedFlag = 2; //  WIA_DPS_FLATBED
    /// <summary>
    /// Always combined with FeederFlag when selecting duplex. When read back as a capability, flags
    /// of 7 offer Glass, Feeder and Duplex, and flags of 3 offer Glass and Feeder.
    /// </summary>
    private const int DuplexFlag = 4;

    // Item properties
    private const int CurrentIntent = 6146;
    private const int HorizontalResolution = 6147;
    private const int VerticalResolution = 6148;
    private const int HorizontalStart = 6149;
    private const int VerticalStart = 6150;
    private const int HorizontalExtent = 6151;
    private const int VerticalExtent = 6152;

    // Property subtypes
    private const int SubTypeRange = 1;
    /// <summary>
    /// Compared against property.SubType in Nearest and AllowedValues. Any other subtype leaves the
    /// requested value unchanged.
    /// </summary>
    private const int SubTypeList = 2;

    /// <summary>Lists scanners and all-in-ones.</summary>
    public static Task<IReadOnlyList<ScannerInfo>> ListScannersAsync() =>
        RunSta<IReadOnlyList<ScannerInfo>>(() =>
        {
            var result = new List<ScannerInfo>();
            // A new device manager is created on each call, so the list reflects devices present
            // right now.
            dynamic manager = CreateManager();

            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((int)info.Type != ScannerDeviceType)
                    continue;

                string id = info.DeviceID;
                // The cast to object? lets the "as string" test apply to the dynamic value. A
                // missing Name property or a non-string value falls back to the device ID.
                var name = (object?)FindProperty(info.Properties, "Name")?.Value as string
                           ?? id;
                result.Add(new ScannerInfo(id, name));
            }
            return result;
        });

    /// <summary>What this particular scanner can do.</summary>
    public static Task<ScannerCapabilities> GetCapabilitiesAsync(string deviceId) =>
        RunSta(() =>
        {
            var sources = new List<PaperSource>();
            dynamic device = Connect(deviceId);
            dynamic props = device.Properties;

            dynamic? caps = FindProperty(props, DocumentHandlingCapabilities);
            // With no capabilities property the flatbed flag is assumed, so the device is offered
            // as glass only. A reported value of 0 is also treated as glass.
            int flags = caps is null ? FlatbedFlag : Convert.ToInt32(caps.Value);
            // A value of 0 would otherwise add nothing, so it is treated as glass explicitly.
            if ((flags & FlatbedFlag) != 0 || flags == 0)
                sources.Add(PaperSource.Glass);
            if ((flags & FeederFlag) != 0)
                sources.Add(PaperSource.Feeder);
            if ((flags & DuplexFlag) != 0)
                sources.Add(PaperSource.Duplex);
            // Covers flags with none of the three known bits set. For example, 8 passes every test
            // above without adding a source, and glass is added here.
            if (sources.Count == 0)
                sources.Add(PaperSource.Glass);

            IReadOnlyList<int> dpi = Array.Empty<int>();
            try
            {
                // WIA collections are 1-based, so this is the first item. Its properties also hold
                // the resolution settings used when scanning.
                dynamic item = device.Items[1];
                // Only a list-type property yields values. A range-type resolution gives an empty
                // list, just as a failure does.
                dpi = AllowedValues(FindProperty(item.Properties, HorizontalResolution));
            }
            catch
            {
                // A scanner that cannot enumerate its resolutions still scans.
            }

            return new ScannerCapabilities(sources, dpi);
        });

    /// <summary>
    /// Scans according to the settings and reports each finished page.
    /// </summary>
    public static Task<int> ScanAsync(ScanSettings settings, IProgress<BitmapSource> onPage) =>
        RunSta(() =>
        {
            dynamic device = Connect(settings.DeviceId);
            // Feeder and Duplex both count as feeder here. This decides whether Pages is set,
            // whether the loop repeats and whether an empty feeder can end the scan normally.
            bool feeder = settings.Source != PaperSource.Glass;

            // Pick where pages come from.
            if (FindProperty(device.Properties, DocumentHandlingSelect) is { } handling)
            {
                int select = settings.Source switch
                {
                    PaperSource.Feeder => FeederFlag,
                    PaperSource.Duplex => FeederFlag | DuplexFlag,
                    _ => FlatbedFlag
                };
                // A device that rejects the selection keeps its current source, because TrySet
                // swallows the error.
                TrySet(handling, select);
            }

            // With a feeder, transfer one page at a time.
            if (feeder)
                TrySet(FindProperty(device.Properties, Pages), 1);

            dynamic item = device.Items[1];
            // The returned DPI is the one the scanner accepted, not necessarily the one requested.
            // It is used to tag every page.
            int dpi = ConfigureItem(item, settings);

            int count = 0;
            do
            {
                BitmapSource page;
                try
                {
                    page = Transfer(item, dpi);
                }
                catch (Exception ex) when (feeder && count > 0 && IsPaperEmpty(ex))
                {
                    // The feeder ran out after at least one page, which is a normal end. On the
                    // first page the same error reaches the COMException handler instead and is
                    // reported with the feeder-specific message.
                    break;
                }
                catch (COMException ex)
                {
                    throw new ScanException(Describe(ex, feeder), ex);
                }
                catch (ArgumentException ex)
                {
                    // Argument errors are wrapped so callers see a single ScanException type, with
                    // the original message kept in brackets.
                    throw new ScanException(
                        $"The scanner rejected these settings. Try another resolution or scan area. ({ex.Message})", ex);
                }

                // Brightness, contrast and saturation are applied in software to each page after
                // transfer, not set on the device.
                page = Imaging.ImageAdjust.Apply(
                    page, settings.Brightness, settings.Contrast, settings.Saturation);

                onPage.Report(page);
                // On glass the loop stops after one page. From a feeder it repeats until the
                // paper-empty error or until 500 pages have been taken.
                count++;
            } while (feeder && count < 500);

            return count;
        });

    // --- Setup -----------------------------------------------------------------

    private static int ConfigureItem(dynamic item, ScanSettings s)
    {
        dynamic props = item.Properties;

        int intent = s.Mode switch
        {
            ColorMode.Grayscale => 2 /* grayscale */,
            ColorMode.BlackWhite => 4 /* black and white */,
            _ => 1 /* colour */
        };
        // The intent is set before resolution and area. These calls only touch properties the item
        // actually has.
        TrySet(FindProperty(props, CurrentIntent), intent);

        // Resolution first, then the area — the area is measured at the
        // resolution that is actually in effect.
        dynamic? hRes = FindProperty(props, HorizontalResolution);
        dynamic? vRes = FindProperty(props, VerticalResolution);
        // The requested resolution is snapped to the device's allowed values. For example, a
        // request of 250 with a list of [150, 300, 600] picks 300, which is 50 away, over 150,
        // which is 100 away.
        int dpi = Nearest(hRes, s.Dpi);
        TrySet(hRes, dpi);
        // Vertical resolution is snapped to the horizontal result rather than to the request, so
        // both axes match when the device allows it.
        TrySet(vRes, Nearest(vRes, dpi));

        // Read back the resolution the scanner settled on.
        try
        {
            if (hRes is not null)
                dpi = Convert.ToInt32(hRes.Value);
        }
        catch
        {
            // Keep the snapped value.
        }
        // The settings record is copied with the effective DPI, so the page-size arithmetic below
        // uses the resolution actually in effect.
        s = s with { Dpi = dpi };

        // Zero offsets anchor the scan area at the device's origin before the extents are sized.
        TrySet(FindProperty(props, HorizontalStart), 0);
        TrySet(FindProperty(props, VerticalStart), 0);

        dynamic? hExtent = FindProperty(props, HorizontalExtent);
        dynamic? vExtent = FindProperty(props, VerticalExtent);
        // MaxOf returns 0 when the maximum is unknown. A 0 here disables clamping, and a 0 width
        // or height is never written.
        int maxWidth = MaxOf(hExtent);
        int maxHeight = MaxOf(vExtent);

        // Scan areas are physical page sizes, independent of the source.
        (double Width, double Height)? printable = s.Area switch
        {
            ScanArea.A4 => (8.27, 11.69),
            ScanArea.A5 => (5.83, 8.27),
            ScanArea.Letter => (8.5, 11),
            ScanArea.Legal => (8.5, 14),
            _ => null
        };

        // With no preset, the full device maximum is used. If that maximum is unknown (0), the
        // extents are left as the device has them.
        int width = maxWidth;
        int height = maxHeight;
        if (printable is { } sz)
        {
            // Inches times DPI gives pixels. A4 at 300 dpi is 8.27×300 = 2481 by 11.69×300 = 3507,
            // then clamped to the device maximum when one is known.
            width = (int)Math.Round(sz.Width * s.Dpi);
            height = (int)Math.Round(sz.Height * s.Dpi);
            if (maxWidth > 0)
                width = Math.Min(width, maxWidth);
            if (maxHeight > 0)
                height = Math.Min(height, maxHeight);
        }
        if (width > 0)
            TrySet(hExtent, width);
        if (height > 0)
            TrySet(vExtent, height);

        // Returns the read-back resolution so Transfer can tag pages with it.
        return dpi;
    }

    private static BitmapSource Transfer(dynamic item, int dpi)
    {
        dynamic image = item.Transfer(FormatBmp);

        // A GUID in the name gives each page its own temporary file, so consecutive transfers
        // never collide.
        string path = Path.Combine(Path.GetTempPath(), $"scany_{Guid.NewGuid():N}.bmp");
        try
        {
            image.SaveFile(path);

            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole file during EndInit. That is what lets the finally block
            // delete the file right away.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path);
            img.EndInit();
            // Freezing makes the image usable from threads other than this STA worker, including
            // the one that receives the progress report.
            img.Freeze();

            // The BMP carries whatever DPI the driver reported. Tag it with the
            // resolution that was set on the scanner instead, so the page prints
            // and embeds at the size it was meant to have.
            return WithDpi(img, dpi);
        }
        finally
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // A leftover temp file is harmless.
            }
        }
    }

    private static BitmapSource WithDpi(BitmapSource src, int dpi)
    {
        // Within half a dot per inch on both axes, the image is returned unchanged and no copy is
        // made.
        if (Math.Abs(src.DpiX - dpi) < 0.5 && Math.Abs(src.DpiY - dpi) < 0.5)
            return src;

        // Sub-byte and paletted pixels are widened first: black and white to
        // 8 bit grey, everything else to 24 bit colour.
        BitmapSource pixelsOnly = src;
        // BitmapSource.Create below is given no palette, so indexed and sub-byte formats are
        // converted to a plain format first.
        if (src.Format.BitsPerPixel < 8 || src.Palette is not null)
        {
            pixelsOnly = new FormatConvertedBitmap(
                src,
                src.Format == PixelFormats.BlackWhite || src.Format == PixelFormats.Indexed1
                    ? PixelFormats.Gray8
                    : PixelFormats.Bgr24,
                null,
                0);
        }

        // Row size in bytes, rounded up to a whole byte. For example, 2481 pixels of Bgr24 give
        // (2481×24+7)/8 = 7443.
        int stride = (pixelsOnly.PixelWidth * pixelsOnly.Format.BitsPerPixel + 7) / 8;
        byte[] pixels = new byte[stride * pixelsOnly.PixelHeight];
        pixelsOnly.CopyPixels(pixels, stride, 0);

        // The same pixels are rebuilt into a new bitmap whose only change is the DPI.
        BitmapSource result = BitmapSource.Create(
            pixelsOnly.PixelWidth, pixelsOnly.PixelHeight,
            dpi, dpi, pixelsOnly.Format, null, pixels, stride);
        // Frozen for the same cross-thread reason as the decoded image.
        result.Freeze();
        return result;
    }

    // --- Late binding ----------------------------------------------------------

    private static dynamic CreateManager()
    {
        // Returns null when the ProgID is not registered, which is turned into a readable
        // ScanException.
        Type? type = Type.GetTypeFromProgID("WIA.DeviceManager");
        if (type is null)
            throw new ScanException("Windows Image Acquisition is not available on this PC.");

        return Activator.CreateInstance(type)!;
    }

    private static dynamic Connect(string deviceId)
    {
        // A new manager is used for each connection. The device is matched by exact DeviceID.
        dynamic manager = CreateManager();
        foreach (dynamic info in manager.DeviceInfos)
        {
            if ((string)info.DeviceID != deviceId)
                continue;

            try
            {
                // The first matching device is connected and returned.
                return info.Connect();
            }
            catch (COMException ex)
            {
                // Connection failures are described as non-feeder errors, so a paper-empty code
                // here reads "No paper detected."
                throw new ScanException(Describe(ex, fromFeeder: false), ex);
            }
        }

        // Reached only when no listed device has the ID, for example after the device was
        // unplugged since listing.
        throw new ScanException(
            "The selected scanner is no longer connected. Check the cable or Wi-Fi, then refresh the list.");
    }

    /// <summary>A property by its ID, because its display name is localised.</summary>
    [SuppressMessage("Performance", "CA1851:Possible multiple enumerations", Justification = "WIA Properties is a live view; re-enumerate intentionally.")]
    private static dynamic? FindProperty(dynamic properties, int id)
    {
        // Walks the collection on every call and returns the first match, or null when no property
        // has the ID.
        foreach (dynamic property in properties)
        {
            if ((int)property.PropertyID == id)
                return property;
        }
        return null;
    }

    /// <summary>
    /// A property by its English name.
    /// </summary>
    [SuppressMessage("Performance", "CA1851:Possible multiple enumerations", Justification =
        "WIA Properties is a live COM view; each walk re-reads current values, so enumerate per call.")]
    private static dynamic? FindProperty(dynamic properties, string name)
    {
        // Used only to read the device name while listing scanners.
        foreach (dynamic property in properties)
        {
            if ((string)property.Name == name)
                return property;
        }
        return null;
    }

    /// <summary>Setting a value the device does not accept is ignored, not fatal.</summary>
    [SuppressMessage("Reliability", "CA1031", Justification = "WIA TrySet: a rejected value or missing property is non-fatal.")]
    private static void TrySet(dynamic? property, int value)
    {
        // A null from FindProperty makes this a no-op, so callers can pass lookups straight in
        // without checks.
        if (property is null)
            return;

        try
        {
            property.Value = value;
        }
        catch (Exception)
        {
            // The scanner rejected the value and keeps its own.
        }
    }

    // --- Capabilities ----------------------------------------------------------

    [SuppressMessage("Reliability", "CA1031", Justification = "WIA range/list read is best-effort; defaults when unavailable.")]
    private static IReadOnlyList<int> AllowedValues(dynamic? property)
    {
        var result = new List<int>();
        if (property is null)
            return result;

        try
        {
            // Only list subtypes are enumerated. A range subtype returns an empty list.
            if ((int)property.SubType != SubTypeList)
                return result;

            foreach (dynamic value in property.SubTypeValues)
                result.Add(Convert.ToInt32(value));
        }
        catch
        {
            // A failure partway through discards the partial list rather than returning some of
            // the values.
            result.Clear();
        }

        result.Sort();
        // The result is sorted and has duplicates removed. For example, [600, 300, 300, 150]
        // becomes [150, 300, 600].
        return result.Distinct().ToList();
    }

    /// <summary>
    /// The allowed value closest to what was asked for.
    ///
    /// Many scanners only accept certain resolutions. Snapping here is what
    /// makes "300 dpi" actually come out as 300 instead of whatever the
    /// scanner chose alone.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031", Justification = "WIA Nearest: best-effort; falls back to the requested value.")]
    private static int Nearest(dynamic? property, int wanted)
    {
        if (property is null)
            return wanted;

        try
        {
            int subType = property.SubType;
            if (subType == SubTypeList)
            {
                IReadOnlyList<int> allowed = AllowedValues(property);
                // Because the list is ascending and OrderBy is stable, ties go to the lower value.
                // A request of 225 with [150, 300] gives 150.
                return allowed.Count == 0
                    ? wanted
                    : allowed.OrderBy(v => Math.Abs(v - wanted)).First();
            }

            if (subType == SubTypeRange)
                return Math.Clamp(wanted, Convert.ToInt32(property.SubTypeMin), Convert.ToInt32(property.SubTypeMax));
        }
        catch
        {
            // Fall through to the value as asked.
        }

        return wanted;
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "WIA MaxOf: best-effort; returns 0 if the property is unavailable.")]
    private static int MaxOf(dynamic? property)
    {
        if (property is null)
            return 0;
        try
        {
            // For extent properties this is the largest area the device accepts, in pixels at the
            // current resolution.
            return Convert.ToInt32(property.SubTypeMax);
        }
        catch
        {
            // 0 signals "unknown" to ConfigureItem, which then skips clamping and writing.
            return 0;
        }
    }

    // --- Errors ----------------------------------------------------------------

    private static bool IsPaperEmpty(Exception ex) =>
        ex.HResult == unchecked((int)0x80210003);

    /// <summary>
    /// Known codes map to user messages, and the paper-empty code's wording depends on fromFeeder.
    /// Any other code shows the HRESULT as eight hex digits followed by the COM message.
    /// </summary>
    private static string Describe(COMException ex, bool fromFeeder) => ex.HResult switch
    {
        unchecked((int)0x80210002) => "Paper jam. Clear the jam in the scanner and try again.",
        unchecked((int)0x80210003) =>
            fromFeeder
                ? "The document feeder is empty. Load pages and scan again."
                : "No paper detected.",
        unchecked((int)0x80210004) => "There is a problem with the paper in the feeder.",
        unchecked((int)0x80210005) => "The scanner is offline. Turn it on and try again.",
        unchecked((int)0x80210006) => "The scanner is busy. Wait for it to finish and try again.",
        unchecked((int)0x80210007) => "The scanner is warming up. Try again in a moment.",
        unchecked((int)0x80210008) => "The scanner needs attention. Check its display or panel.",
        unchecked((int)0x8021000A) => "Lost connection to the scanner. Check the cable or Wi-Fi.",
        unchecked((int)0x80210015) => "No scanner found. Check that it is on and connected.",
        unchecked((int)0x80210016) => "The scanner cover is open. Close it and try again.",
        unchecked((int)0x80210017) => "The scanner lamp is off.",
        unchecked((int)0x80210064) => "Scanning was cancelled.",
        _ => $"The scanner reported an error ({ex.HResult:X8}). {ex.Message}"
    };

    // --- STA thread ------------------------------------------------------------

    private static Task<T> RunSta<T>(Func<T> work)
    {
        // Asynchronous continuations keep awaiting code from resuming inline on this STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Every exception from the work ends up on the task. None escapes the thread.
                tcs.SetResult(work());
            }
            catch (ScanException ex)
            {
                tcs.SetException(ex);
            }
            catch (COMException ex)
            {
                // COM errors not already wrapped are converted into ScanException with a
                // non-feeder description.
                tcs.SetException(new ScanException(Describe(ex, fromFeeder: false), ex));
            }
            catch (Exception ex)
            {
                // Other exceptions, including ScanException raised inside the work, reach the
                // awaiting caller unchanged.
                tcs.SetException(ex);
            }
        })
        {
            // Background, so a scan still running does not keep the process alive at exit.
            IsBackground = true,
            Name = "WIA scanner"
        };

        // The apartment state has to be set before Start, or it cannot be changed.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The task is returned at once. The thread is never joined and ends when the work
        // finishes.
        return tcs.Task;
    }
}
