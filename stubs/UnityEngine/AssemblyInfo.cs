// Stand-in for the Unity engine: lets the other stand-ins (Mirror, Vuplex) reach the engine's internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Mirror")]
[assembly: InternalsVisibleTo("Vuplex")]
