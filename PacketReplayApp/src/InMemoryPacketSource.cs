/*
 * Serves rows from a list already in memory and never grows by itself. CountChanged fires only
 * when SetList swaps the list, or when a caller changes the list obtained through List and then
 * calls RaiseChanged.
 */
using System;
using System.Collections.Generic;

namespace PacketReplayApp
{
    public sealed class InMemoryPacketSource : IPacketSource
    {
        private List<PacketInfo> list;

        public InMemoryPacketSource(List<PacketInfo> initial)
        {
            list = initial ?? new List<PacketInfo>();
        }

        public int Count => list.Count;
        public PacketInfo GetRow(int index)
        {
            if (index < 0 || index >= list.Count) return null;
            return list[index];
        }
        public bool IsGrowing => false;
        public event EventHandler CountChanged;

        public void SetList(List<PacketInfo> newList)
        {
            list = newList ?? new List<PacketInfo>();
            RaiseChanged();
        }

        public void RaiseChanged()
        {
            CountChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<PacketInfo> List => list;
    }
}
