using System;

namespace Veldabex.BizObjects
{
    public static class BOItems
    {
        public enum ItemType
        {
            Course = 1,
            Training = 2,
            Document = 3
        }

        /// <summary>The item type of that name (or number).</summary>
        public static ItemType ParseItemType(string value)
        {
            return (ItemType)Enum.Parse(typeof(ItemType), value, true);
        }
    }
}
