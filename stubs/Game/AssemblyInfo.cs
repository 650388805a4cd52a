// Stand-in only (no game counterpart): lets the host (the stand-in of the game executable) and the tests
// reach the editor's equipped items.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Host")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CalviLor.Tests")]
