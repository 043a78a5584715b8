/*
 * Keeps one list of recently used values for each of six filter fields: source and destination
 * address and port, protocol and length. Each list is kept newest first by FilterHistoryManager.
 * AddToHistory moves a value to the front, drops earlier entries that differ from it only by
 * letter case, and trims the tail to twenty entries. AddCurrentFilter applies this to all six
 * lists in one call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PacketReplayApp
{
    public class FilterHistory
    {
        public List<string> SrcIPHistory { get; set; } = new List<string>();
        public List<string> SrcPortHistory { get; set; } = new List<string>();
        public List<string> DstIPHistory { get; set; } = new List<string>();
        public List<string> DstPortHistory { get; set; } = new List<string>();
        public List<string> ProtocolHistory { get; set; } = new List<string>();
        public List<string> LengthHistory { get; set; } = new List<string>();
    }

    public static class FilterHistoryManager
    {
        private const int MaxHistoryCount = 20;

        /// <summary>
        /// Example: for [b, A, c] and value "a", "A" is removed, giving [a, b, c], so the newly
        /// typed casing wins. Blank or whitespace input leaves the list untouched.
        /// </summary>
        public static void AddToHistory(List<string> history, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            
            history.RemoveAll(h => h.Equals(value, StringComparison.OrdinalIgnoreCase));
            history.Insert(0, value);
            
            // This is a loop rather than a single removal, so a list that is already longer than
            // the limit, say 25 entries, is cut back to 20 in one call.
            while (history.Count > MaxHistoryCount)
            {
                history.RemoveAt(history.Count - 1);
            }
        }
        
        /// <summary>
        /// Each field is added on its own, so an empty field leaves only its own list unchanged.
        /// </summary>
        public static void AddCurrentFilter(FilterHistory filterHistory, 
            string srcIP, string srcPort, 
            string dstIP, string dstPort,
            string protocol, string length)
        {
            AddToHistory(filterHistory.SrcIPHistory, srcIP);
            AddToHistory(filterHistory.SrcPortHistory, srcPort);
            AddToHistory(filterHistory.DstIPHistory, dstIP);
            AddToHistory(filterHistory.DstPortHistory, dstPort);
            AddToHistory(filterHistory.ProtocolHistory, protocol);
            AddToHistory(filterHistory.LengthHistory, length);
        }
    }
}
