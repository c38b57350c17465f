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

        public static ItemType ParseItemType(string value) { throw new NotImplementedException(); }
    }
}
