// Stand-in for the engine module UnityEngine.ImageConversionModule: the plug-in finds ImageConversion by
// this assembly's name ("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule"); the type
// itself is the UnityEngine stand-in's.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(UnityEngine.ImageConversion))]
