/*
 * Defines three kinds of motion: hopping, waddling and hovering.
 */
namespace MoreMonsters
{
    internal enum Motion
    {
        /// <summary>
        /// Zero, so an unset Motion defaults to Hop.
        /// </summary>
        Hop,
        Waddle,
        Hover,
    }
}
