/*
 * Maps icon names to one-glyph strings in the two bundled Fluent icon fonts, one font per style.
 * The top-level constants go with the Regular family and the nested Filled class with FilledFont,
 * so a caller must set the matching FontFamily on the control that shows the string. Both
 * FontFamily objects are built once, when the type initialises, and shared by every caller.
 * Nothing here checks that a glyph exists: the strings are plain text, and the font alone decides
 * what is drawn.
 */
using Avalonia;
using Avalonia.Media;

namespace BrivaTia.Foundation;

/// <summary>Codepoints into the bundled Microsoft Fluent System Icons webfont
/// (<c>Assets/FluentSystemIcons-*.ttf</c>, embedded as an Avalonia resource). Use as:
/// <c>new TextBlock { FontFamily = Icons.Regular, Text = Icons.Pause }</c></summary>
public static class Icons
{
    // Fluent ships each icon as a Regular/Filled pair. Regular is the default, so it is unsuffixed.
    public const string RegularFontUri = "avares://BrivaTia/Assets/Fonts#FluentSystemIcons-Regular";
    /// <summary>
    /// The fragment after # names the family inside the Assets/Fonts resource folder, so both URIs
    /// point at the same folder and differ only in that name.
    /// </summary>
    public const string FilledFontUri = "avares://BrivaTia/Assets/Fonts#FluentSystemIcons-Filled";

    /// <summary>Families built once, not per call site.</summary>
    public static FontFamily Regular { get; } = new(RegularFontUri);
    /// <summary>
    /// Named FilledFont rather than Filled because C# does not allow a property to share its name
    /// with the nested Filled class below.
    /// </summary>
    public static FontFamily FilledFont { get; } = new(FilledFontUri);

    /// <summary>
    /// Each value is a string, mostly of one UTF-16 char, that draws the intended glyph only with
    /// FontFamily set to Regular. These are const, so callers compile the value into their own
    /// code, and changing one means rebuilding every assembly that uses it.
    /// </summary>
    public const string SelectObject = "\uF698";
    public const string Desktop = "\uF35A";
    public const string Window = "\uEE5E";
    public const string ArrowDown = "\uF149";
    public const string TextFont = "\uF7E5";
    public const string Video = "\uF84D";
    public const string Copy = "\uF32C";
    public const string Save = "\uF680";
    public const string SaveAs = "\uEA49";
    public const string Share = "\uF6B0";
    public const string Edit = "\uF3DE";
    public const string Pin = "\uF602";
    public const string Dismiss = "\uF36A";
    public const string Play = "\uF606";
    public const string Pause = "\uF5A2";
    public const string Stop = "\uF72B";
    public const string Record = "\uF662";
    public const string Settings = "\uF6AA";
    public const string Info = "\uF4A4";
    public const string Warning = "\uF86A";
    public const string ErrorCircle = "\uF3F2";
    public const string Checkmark = "\uF295";
    public const string CheckmarkCircle = "\uF299";
    public const string Link = "\uF4E5";
    public const string QrCode = "\uF635";
    public const string Camera = "\uF255";
    public const string Mic = "\uE7FA";
    public const string MicOff = "\uF541";
    public const string Speaker = "\uEB43";
    public const string SpeakerOff = "\uF706";
    public const string Cursor = "\uE444";
    public const string CursorClick = "\uE446";
    public const string Keyboard = "\uF4B9";
    /// <summary>
    /// No Filled counterpart exists for this name, so Icons.Filled.SlideTransition would not
    /// compile.
    /// </summary>
    public const string SlideTransition = "\uEB2B";
    public const string Timer = "\uF827";
    public const string Delete = "\uF34D";
    public const string ArrowUndo = "\uF19A";
    public const string ArrowRedo = "\uF16F";
    public const string Crop = "\uF331";
    public const string Rectangle = "\uEA0A";
    public const string Circle = "\uF2BC";
    /// <summary>
    /// A surrogate pair: two UTF-16 chars that together form one codepoint beyond the Basic
    /// Multilingual Plane. The string's Length is 2 though it draws one glyph, and code that
    /// measures or indexes these strings by char must allow for that. Shadow, HardDrive and
    /// Calendar below are built the same way.
    /// </summary>
    public const string Line = "\uDB80\uDEB8";
    public const string ArrowUpRight = "\uF1A3";
    public const string Text = "\uED64";
    public const string Blur = "\uF8FB";
    public const string Pixelate = "\uF463";
    public const string NumberCircle = "\uE886";
    public const string Highlight = "\uF47D";
    public const string Pen = "\uE8D8";
    public const string Spotlight = "\uF4D7";
    public const string Color = "\uF2F6";
    public const string Image = "\uF489";
    public const string ImageEdit = "\uF494";
    public const string Folder = "\uF419";
    public const string FolderOpen = "\uF42F";
    public const string Open = "\uF583";
    public const string Search = "\uF690";
    public const string ZoomIn = "\uF8C5";
    public const string ZoomOut = "\uF8C7";
    public const string ChevronDown = "\uF2A4";
    public const string ChevronRight = "\uF2B1";
    public const string ChevronLeft = "\uF2AB";
    public const string Add = "\uF10A";
    public const string Subtract = "\uEBD1";
    public const string More = "\uE825";
    public const string Globe = "\uF45B";
    public const string Shield = "\uF6BF";
    public const string LockClosed = "\uE790";
    public const string Eye = "\uE5F3";
    public const string EyeOff = "\uE5F6";
    public const string Gif = "\uF454";
    public const string Scissors = "\uF33B";
    public const string ArrowReset = "\uF1A0";
    public const string ArrowSync = "\uF191";
    public const string Mail = "\uF507";
    public const string Document = "\uF379";
    public const string Screenshot = "\uF68E";
    public const string Apps = "\uF134";
    public const string Opacity = "\uF2BE";
    public const string Resize = "\uEA13";
    public const string ArrowMaximize = "\uF160";
    public const string Drag = "\uF3C1";
    public const string Hand = "\uE6DC";
    public const string Paintbrush = "\uF593";
    public const string Shadow = "\uDB82\uDE89";
    public const string Background = "\uE726";
    public const string Ratio = "\uF70B";
    public const string Bell = "\uF115";
    public const string History = "\uF47F";
    public const string Star = "\uF710";
    public const string Heart = "\uF47A";
    public const string Code = "\uF2F0";
    public const string Person = "\uF5BE";
    public const string Power = "\uF60F";
    public const string Lightbulb = "\uF4DB";
    /// <summary>
    /// From here to the end, only RecordStop, DismissCircle and SubtractCircle have Filled
    /// counterparts. The other names exist in Regular style alone, and referring to them under
    /// Icons.Filled fails to compile.
    /// </summary>
    public const string Clipboard = "\uF2CA";
    public const string PinOff = "\uF604";
    public const string TextDescription = "\uF7CC";
    public const string DocumentCopy = "\uF381";
    public const string Archive = "\uF13A";
    public const string Clock = "\uF2DE";
    public const string HardDrive = "\uDB80\uDF06";
    public const string Cloud = "\uF2E5";
    public const string Gauge = "\uF4C8";
    public const string Wrench = "\uF8C1";
    public const string Toolbox = "\uF82F";
    public const string ArrowUpload = "\uF1A5";
    public const string ArrowDownload = "\uF151";
    public const string RecordStop = "\uF75B";
    public const string Key = "\uF4B7";
    public const string DismissCircle = "\uF36E";
    public const string SubtractCircle = "\uF7B1";
    public const string FolderSync = "\uE665";
    public const string ArrowSwap = "\uF18E";
    public const string DocumentText = "\uE558";
    public const string Calendar = "\uDB80\uDE85";
    public const string PlugConnected = "\uE99A";
    public const string ArrowRight = "\uF182";
    public const string ArrowClockwise = "\uF13E";
    public const string QuestionCircle = "\uF63E";
    public const string List = "\uF4EE";
    public const string DocumentAdd = "\uE4DC";
    public const string FolderAdd = "\uF41D";
    public const string DocumentError = "\uF38C";
    public const string ClipboardTaskList = "\uE362";
    public const string TextBulletList = "\uECDA";
    public const string TextBold = "\uF7A5";
    public const string TextItalic = "\uF7F5";
    public const string TextUnderline = "\uF80B";
    public const string TextNumberList = "\uF7FA";
    public const string ImageAdd = "\uF48C";
    public const string TextClearFormatting = "\uF7BD";

    /// <summary>
    /// These constants must be drawn with Icons.FilledFont. Their names mirror the Regular set, so
    /// a control can switch style by choosing between Icons.X and Icons.Filled.X and changing its
    /// FontFamily at the same time. Several values equal their Regular twin, for example Desktop
    /// and Copy; the font chosen, not the string, decides which style is drawn.
    /// </summary>
    public static class Filled
    {
        public const string SelectObject = "\uF6A1";
        public const string Desktop = "\uF35A";
        public const string Window = "\uEE5E";
        public const string ArrowDown = "\uF149";
        public const string TextFont = "\uF7FD";
        public const string Video = "\uF865";
        public const string Copy = "\uF32C";
        public const string Save = "\uF68A";
        public const string SaveAs = "\uEA51";
        public const string Share = "\uF6B9";
        public const string Edit = "\uF3DD";
        public const string Pin = "\uF60C";
        public const string Dismiss = "\uF36A";
        public const string Play = "\uF610";
        public const string Pause = "\uF5AC";
        public const string Stop = "\uF743";
        public const string Record = "\uF66C";
        public const string Settings = "\uF6B3";
        public const string Info = "\uF4AB";
        public const string Warning = "\uF882";
        public const string ErrorCircle = "\uF3F1";
        public const string Checkmark = "\uF295";
        public const string CheckmarkCircle = "\uF299";
        public const string Link = "\uF4EF";
        public const string QrCode = "\uF63F";
        public const string Camera = "\uF255";
        public const string Mic = "\uE808";
        public const string MicOff = "\uF54B";
        public const string Speaker = "\uEB4C";
        public const string SpeakerOff = "\uF70F";
        public const string Cursor = "\uE450";
        public const string CursorClick = "\uE452";
        public const string Keyboard = "\uF4C3";
        public const string Timer = "\uF840";
        public const string Delete = "\uF34D";
        public const string ArrowUndo = "\uF19A";
        public const string ArrowRedo = "\uF16F";
        public const string Crop = "\uF331";
        public const string Rectangle = "\uEA12";
        public const string Circle = "\uF2BC";
        /// <summary>
        /// A surrogate pair like the Regular Line, so Length is 2 for one glyph; Filled.Shadow is
        /// built the same way.
        /// </summary>
        public const string Line = "\uDB80\uDECB";
        public const string ArrowUpRight = "\uF1A3";
        public const string Text = "\uED64";
        public const string Blur = "\uE164";
        public const string Pixelate = "\uF467";
        public const string NumberCircle = "\uE894";
        public const string Highlight = "\uF481";
        public const string Pen = "\uE8EA";
        public const string Spotlight = "\uF4E1";
        public const string Color = "\uF2F6";
        public const string Image = "\uF490";
        public const string ImageEdit = "\uF49B";
        /// <summary>
        /// A codepoint names a glyph only within one font. This value equals the Regular FolderAdd
        /// string, yet here it is read from the Filled font. Screenshot and Lightbulb below
        /// likewise share their values with Regular SelectObject and Link.
        /// </summary>
        public const string Folder = "\uF41D";
        public const string FolderOpen = "\uF433";
        public const string Open = "\uF58D";
        public const string Search = "\uF69A";
        public const string ZoomIn = "\uF8DD";
        public const string ZoomOut = "\uF8DF";
        public const string ChevronDown = "\uF2A4";
        public const string ChevronRight = "\uF2B1";
        public const string ChevronLeft = "\uF2AB";
        public const string Add = "\uF10A";
        public const string Subtract = "\uEBCB";
        public const string More = "\uE833";
        public const string Globe = "\uF45F";
        public const string Shield = "\uF6C8";
        public const string LockClosed = "\uE79E";
        public const string Eye = "\uE600";
        public const string EyeOff = "\uE603";
        public const string Gif = "\uF458";
        public const string Scissors = "\uF33B";
        public const string ArrowReset = "\uF1A0";
        public const string ArrowSync = "\uF191";
        public const string Mail = "\uF511";
        public const string Document = "\uF379";
        public const string Screenshot = "\uF698";
        public const string Apps = "\uF134";
        public const string Opacity = "\uF2BE";
        public const string Resize = "\uEA1B";
        public const string ArrowMaximize = "\uF160";
        public const string Drag = "\uF3C1";
        public const string Hand = "\uE6E9";
        public const string Paintbrush = "\uF59D";
        public const string Shadow = "\uDB82\uDF05";
        public const string Background = "\uE733";
        public const string Ratio = "\uF714";
        public const string Bell = "\uF115";
        public const string History = "\uF486";
        public const string Star = "\uF719";
        public const string Heart = "\uF47E";
        public const string Code = "\uF2F0";
        public const string Person = "\uF5C8";
        public const string Power = "\uF619";
        public const string Lightbulb = "\uF4E5";
        /// <summary>
        /// These three follow Lightbulb rather than the Regular order. The order carries no
        /// meaning, since each constant is looked up by name.
        /// </summary>
        public const string DismissCircle = "\uF36E";
        public const string RecordStop = "\uF773";
        public const string SubtractCircle = "\uF7C9";
    }
}
