// Stand-in for the CAD host's SDK: lets the plug-in's tests read what the stand-in recorded
// (such as what the display conduits drew).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LorleLix.Tests")]
