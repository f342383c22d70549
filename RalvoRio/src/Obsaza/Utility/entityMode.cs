/*
 * Holds two integer values, contributor and teamMember, used as an entry's entityMode member.
 */
namespace Obsaza.Utility
{
    internal class entityMode
    {
        public int contributor { get; set; }
        public int teamMember { get; set; }
    }
}
