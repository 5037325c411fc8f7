/*
 * Holds a sign image as Color32 pixels with its width and height.
 */
using UnityEngine;

namespace KerbinHighways
{
    // this is the image of the selected sign
    internal sealed class SignBitmap
    {
        internal int Width, Height;
        internal Color32[] Pixels;
    }
}
