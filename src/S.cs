/*
 * Declares S, a set of named constants that C# numbers from zero in listed order, so inserting or
 * reordering members shifts every later value.
 */
namespace HookshotBuilder;

enum S
{
    Subtitle, GameFiles, Nup, Folders, DropHint, SaveTo,
    Build, Browse,
    Needs, Free, Checking, VersionOk, VersionBad, ToolsMissing, PythonMissing,
    Building, Patience, Elapsed, Read, Lift, Compile, Finish,
    ShowDetails, HideDetails, Cancel, Back, OpenFolder,
    Play,
    Ready, BuiltIn, Stopped, Cancelled, CancelledNote, CloseQuestion,
    LanguageLabel, Download, Updating, UpdateFailed,
}
