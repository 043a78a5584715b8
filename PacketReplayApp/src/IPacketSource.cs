/*
 * Defines what a virtual packet list reads from: a row count, row lookup by index, a flag for a
 * still-growing source, and an event raised when the count changes.
 */
using PacketDotNet;
using SharpPcap;
using System;

namespace PacketReplayApp
{
    // =========================================================
    //   参照ソース（仮想リスト用）
    // =========================================================
    
    /// <summary>
    /// パケットソースの抽象インタフェース。
    /// </summary>
    public interface IPacketSource
    {
        int Count { get; }
        PacketInfo GetRow(int index);
        bool IsGrowing { get; }
        event EventHandler CountChanged;
    }
}
