/*
 * Keeps one transfer matrix per language in a concurrent dictionary, along with a processed time
 * taken from the first matrix supplied. AddTransfer routes a single monitoring record to its
 * language's matrix. Add and Subtract merge whole sets language by language. GetAllTransfers
 * either reads one language or folds every language into a single matrix. The arithmetic itself is
 * done by TransferMatrix's Clone, Add, Subtract and AddTransfer.
 */
using EPiServer.LiveMonitor.Services.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public class AccumulatedTransfers
    {
        public DateTime ProcessedTime { get; set; }
        public ConcurrentDictionary<string, TransferMatrix> TransferMatrices { get; private set; }

        public AccumulatedTransfers() : this(Enumerable.Empty<TransferMatrix>())
        {
        }

        public AccumulatedTransfers(IEnumerable<TransferMatrix> matrixList)
        {
            // A null or empty list falls back to the current local time; otherwise the first
            // matrix's time stands for the whole set.
            ProcessedTime = matrixList == null || matrixList.Count() == 0
                ? DateTime.Now
                : matrixList.First().ProcessedTime;
            TransferMatrices = matrixList == null || matrixList.Count() == 0
                ? new ConcurrentDictionary<string, TransferMatrix>()
                : ConvertToConcurrentDictionary(matrixList);
        }

        private ConcurrentDictionary<string, TransferMatrix> ConvertToConcurrentDictionary(IEnumerable<TransferMatrix> matrixList)
        {
            var dictionary = new ConcurrentDictionary<string, TransferMatrix>();

            foreach (var item in matrixList)
            {
                // TryAdd keeps the first matrix for each language id, so a later matrix with a
                // duplicate id is dropped without notice.
                dictionary.TryAdd(item.languageId, item);
            }

            return dictionary;
        }

        public TransferMatrix GetAllTransfers(string languageId)
        {
            // A null or empty id means all languages: the first matrix is cloned as the running
            // total and the rest are added into that clone, so Add is never called on a stored
            // matrix. With nothing stored the result stays null.
            if (string.IsNullOrEmpty(languageId))
            {
                TransferMatrix allTransfers = null;

                foreach (var transferMatrix in this.TransferMatrices)
                {
                    if (allTransfers == null)
                    {
                        allTransfers = transferMatrix.Value.Clone();
                    }
                    else
                    {
                        allTransfers.Add(transferMatrix.Value);
                    }
                }

                return allTransfers;
            }

            TransferMatrix currentTransfers = null;
            // A missing language leaves currentTransfers null, and null is returned.
            this.TransferMatrices.TryGetValue(languageId, out currentTransfers);

            return currentTransfers;
        }

        public void AddTransfer(MonitoringData data)
        {
            TransferMatrix transfers = null;
            // The first record for a language creates and stores an empty matrix before the record
            // is added to it.
            if (!this.TransferMatrices.TryGetValue(data.LanguageId, out transfers))
            {
                transfers = new TransferMatrix();
                this.TransferMatrices[data.LanguageId] = transfers;
            }

            transfers.AddTransfer(data);
        }

        public bool IsEmpty()
        {
            return TransferMatrices.Count == 0;
        }

        public void Subtract(AccumulatedTransfers toSubtract)
        {
            if (toSubtract == null || toSubtract.IsEmpty())
            {
                return;
            }

            // Emptied languages are collected here and removed in a second pass, after the loop
            // over the other set has finished.
            var languageIdHasNoTransfers = new List<string>();

            foreach (var item in toSubtract.TransferMatrices)
            {
                TransferMatrix transferMatrix = null;

                if (this.TransferMatrices.TryGetValue(item.Key, out transferMatrix))
                {
                    transferMatrix.Subtract(item.Value);
                }

                // A language missing from this set leaves transferMatrix null and is skipped; only
                // a matrix left with no entries causes its language to be dropped.
                if (transferMatrix != null && transferMatrix.Matrix.Count == 0)
                {
                    languageIdHasNoTransfers.Add(item.Key);
                }
            }

            foreach (var removeItem in languageIdHasNoTransfers)
            {
                TransferMatrix subtract;
                TransferMatrices.TryRemove(removeItem, out subtract);
            }
        }

        public void Add(AccumulatedTransfers toAdd)
        {
            if (toAdd == null || toAdd.IsEmpty())
            {
                return;
            }

            var newLanguageTransfers = new List<KeyValuePair<string, TransferMatrix>>();

            foreach (var item in toAdd.TransferMatrices)
            {
                TransferMatrix transfers = null;

                if (this.TransferMatrices.TryGetValue(item.Key, out transfers))
                {
                    // Languages present in both sets are merged in place into this set's matrix.
                    this.TransferMatrices[item.Key].Add(toAdd.TransferMatrices[item.Key]);
                }
                else
                {
                    newLanguageTransfers.Add(item);
                }
            }

            foreach (var transfer in newLanguageTransfers)
            {
                // Languages found only in the other set are inserted as a Clone of its matrix once
                // the loop is done.
                TransferMatrices.TryAdd(transfer.Key, transfer.Value.Clone());
            }
        }
    }
}
