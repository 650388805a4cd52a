// Lets the host (the stand-in of the game executable) reach the editor's equipped items.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Host")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CalviLor.Tests")]
