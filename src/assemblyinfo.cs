using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#region Assembly Attributes Summary

[assembly: AssemblyDescription("Wave TCG Service providers")]
[assembly: AssemblyTitle ("Wave TCG Service providers")]
#endregion

[assembly: CLSCompliant(true)]
[assembly: ComVisible(false)]

#region Assembly Version information

[assembly: AssemblyVersion("2.3.0.0")]

#endregion // For Assembly Version information
