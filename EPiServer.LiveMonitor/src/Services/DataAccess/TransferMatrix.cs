/*
 * Counts transfers between pairs of nodes, keyed by (previous node id, node id), in an object that
 * the dynamic data store persists. The tuple dictionary itself is not a data member, so storage
 * goes through TransferList, which turns the dictionary into Transfer items on read and rebuilds
 * it on write. Add and Subtract combine two matrices pair by pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    /// <summary>
    /// Represents a matrix type structure that keeps track of the number of transfers
    /// from source to a target
    /// </summary>
    [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
    [DataContract]
    public class TransferMatrix : ILazySave, IDynamicData
    {
        #region Properties

        [DataMember]
        public DateTime ProcessedTime { get; set; }
        [DataMember]
        public string languageId { get; set; }
        [DataMember]
        public Identity Id { get; set; }
        /// <summary>
        /// Tuple keys compare by value, so two tuples with the same source and target ids reach the
        /// same count.
        /// </summary>
        public Dictionary<Tuple<string, string>, int> Matrix { get; set; }

        /// <summary>
        /// For serialization
        /// </summary>
        [DataMember]
        public IList<Transfer> TransferList { 
            get
            {
                // Builds a new list on every read, so changes to the returned list do not reach
                // Matrix.
                return Matrix.Select(entry => new Transfer(entry.Key.Item1, entry.Key.Item2, entry.Value)).ToList();
            }
            set
            {
                // A null list gives an empty matrix; two items with the same source and target
                // make ToDictionary throw.
                Matrix = value == null ? new Dictionary<Tuple<string, string>, int>() : value.ToDictionary(entry => Tuple.Create(entry.SourceId, entry.TargetId),
                                    entry => entry.Count);
            }
        }

        #endregion

        #region Constructors & Factory methods

        public TransferMatrix()
        {
            Matrix = new Dictionary<Tuple<string, string>, int>();
        }
        #endregion

        /// <summary>
        /// Copies only the counts; ProcessedTime, languageId and Id stay at their defaults in the
        /// copy.
        /// </summary>
        public TransferMatrix Clone()
        {
            TransferMatrix ret = new TransferMatrix();

            //Copy all content to different data instances
            foreach (var entry in Matrix)
            {
                ret.Matrix[entry.Key] = entry.Value;
            }
            return ret;
        }

        public void AddTransfer(MonitoringData data)
        {
            int currentCount;
            var key = Tuple.Create(data.PreviousNodeId, data.NodeId);
            // A pair not seen before starts at 0, so its first transfer stores 1.
            if (!Matrix.TryGetValue(key, out currentCount))
            {
                currentCount = 0;
            }

            Matrix[key] = currentCount + 1;
        }

        public void Subtract(TransferMatrix toSubtract)
        {
            if (toSubtract == null)
            {
                return;
            }

            var otherMatrix = toSubtract.Matrix;
            var emptyPos = new List<Tuple<string, string>>();
            foreach (var entry in otherMatrix)
            {
                int currentCount;
                bool found = Matrix.TryGetValue(entry.Key, out currentCount);

                if (found)
                {
                    // Pairs that would fall to zero or below are dropped: 3 minus 5 removes the
                    // pair, while 5 minus 3 leaves 2. Pairs missing from this matrix are ignored.
                    if (currentCount <= entry.Value)
                    {
                        emptyPos.Add(entry.Key);
                        continue;
                    }

                    Matrix[entry.Key] = currentCount - entry.Value;
                }
            }

            // Removal waits until the other matrix has been fully read.
            foreach (var entry in emptyPos)
            {
                Matrix.Remove(entry);
            }
        }

        public void Add(TransferMatrix toAdd)
        {
            if (toAdd == null)
            {
                return;
            }

            var otherMatrix = toAdd.Matrix;
            var nonExistent = new List<KeyValuePair<Tuple<string, string>, int>>();
            foreach (var entry in otherMatrix)
            {
                int currentCount;
                bool found = Matrix.TryGetValue(entry.Key, out currentCount);

                if (found)
                {
                    Matrix[entry.Key] = currentCount + entry.Value;
                    continue;
                }

                // Pairs missing here are collected and then inserted with the other matrix's
                // count.
                nonExistent.Add(entry);
            }

            foreach (var entry in nonExistent)
            {
                Matrix.Add(entry.Key, entry.Value);
            }
        }
    }
}
