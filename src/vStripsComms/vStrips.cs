/*
 * Declares two enums with explicit integer values, each starting at zero, for connection kinds and
 * colours.
 */
using System.Net.Http;

namespace vStripsComms
{
    public enum TypeOfConnection
    {
        /// <summary>
        /// Zero is what an uninitialised TypeOfConnection field or variable holds.
        /// </summary>
        Unknown = 0,
        Live = 1,
        Sweatbox = 2,
        TestLive = 3,
        TestSweatbox = 4
    }

    public enum ConnectionColour
    {
        Red = 0,
        Blue = 1,
        Green = 2,
        Amber = 3
    }


}
