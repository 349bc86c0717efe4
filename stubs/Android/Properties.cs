// Stand-in for Android, written for this app: the device stand-in reads the phone's state (windows,
// dialogs' texts and buttons, views' inner state) through the internals.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Device")]
