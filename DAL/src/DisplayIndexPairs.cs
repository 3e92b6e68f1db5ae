/*
 * Declares an empty internal struct whose sequential layout fixes its size at eight bytes.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.XPath;


[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct DisplayIndexPairs
{
};
