using System;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

using Brarovo.Front.Api.TallaRel.Models;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Служебные данные, которые не удалось записать в заказ: заказ был открыт на редактировании
    /// другим кассиром или терминалом. Хранятся на диске, чтобы записаться позже, в том числе
    /// после перезапуска плагина.
    /// </summary>
    public sealed class PendingExternalData
    {
        public Guid OrderId { get; set; }

        public ExternalData Data { get; set; }

        public DateTime SavedAt { get; set; }
    }

    public enum PendingRestoreAction
    {
        Write,
        Remove,
        Keep
    }

    /// <summary>
    /// Хранилище данных, ожидающих записи в заказ. Все вызовы сериализованы: несколько фоновых
    /// задач плагина одновременно обращаются к одному файлу.
    /// </summary>
    public sealed class PendingExternalDataStore
    {
        private readonly string path;
        private readonly object sync = new object();

        public PendingExternalDataStore(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Keeps one record per order. A new save replaces the old record whole and does not merge
        /// them.
        /// </summary>
        public void Save(Guid orderId, ExternalData data, DateTime savedAt)
        {
            lock (sync)
            {
                var items = ReadAll();
                items[orderId] = new PendingExternalData
                {
                    OrderId = orderId,
                    Data = data,
                    SavedAt = savedAt
                };
                WriteAll(items);
            }
        }

        /// <summary>Удаляет запись.</summary>
        public void Remove(Guid orderId)
        {
            lock (sync)
            {
                var items = ReadAll();
                // The file is rewritten only when something was actually removed.
                if (items.Remove(orderId)) WriteAll(items);
            }
        }

        public List<PendingExternalData> GetAll()
        {
            lock (sync)
            {
                return ReadAll().Values.ToList();
            }
        }

        /// <summary>
        /// Объединяет данные из заказа и из хранилища, не теряя идентификаторов разделённых
        /// и дочерних заказов.
        /// </summary>
        public static ExternalData Merge(ExternalData existing, ExternalData pending)
        {
            // If both are null, the result is an empty object.
            if (existing == null) return pending ?? new ExternalData();
            if (pending == null) return existing;
            // MainOrderId comes from existing unless it is empty. Flags are OR'ed. Lists are
            // united without duplicates, existing first: [A,B] and [B,C] give [A,B,C].
            return new ExternalData
            {
                MainOrderId = existing.MainOrderId != Guid.Empty ? existing.MainOrderId : pending.MainOrderId,
                SplitByCashRegisters = existing.SplitByCashRegisters || pending.SplitByCashRegisters,
                SplittedOrdersIds = (existing.SplittedOrdersIds ?? new List<Guid>())
                    .Concat(pending.SplittedOrdersIds ?? new List<Guid>())
                    .Distinct()
                    .ToList(),
                ChildOrders = (existing.ChildOrders ?? new List<Guid>())
                    .Concat(pending.ChildOrders ?? new List<Guid>())
                    .Distinct()
                    .ToList()
            };
        }

        /// <summary>
        /// Что сделать с отложенными данными на старте плагина.
        /// Записываем, если заказ найден и доступен на редактирование. Несохранённые данные
        /// храним не вечно: по истечении срока удаляем без записи.
        /// </summary>
        public static PendingRestoreAction GetRestoreAction(
            bool orderFound,
            bool orderWritable,
            TimeSpan age,
            TimeSpan lifetime)
        {
            // A found, writable order is written whatever its age. Otherwise the record is removed
            // only when its age is strictly above lifetime, and equal age keeps it.
            if (orderFound && orderWritable) return PendingRestoreAction.Write;
            return age > lifetime ? PendingRestoreAction.Remove : PendingRestoreAction.Keep;
        }

        private Dictionary<Guid, PendingExternalData> ReadAll()
        {
            if (!File.Exists(path)) return new Dictionary<Guid, PendingExternalData>();
            // A missing file or JSON null gives an empty store. Null records and records with an
            // empty OrderId are dropped, and for duplicates the last one in the file wins.
            var items = JsonConvert.DeserializeObject<List<PendingExternalData>>(File.ReadAllText(path))
                        ?? new List<PendingExternalData>();
            return items
                .Where(x => x != null && x.OrderId != Guid.Empty)
                .GroupBy(x => x.OrderId)
                .ToDictionary(g => g.Key, g => g.Last());
        }

        private void WriteAll(Dictionary<Guid, PendingExternalData> items)
        {
            // An empty store deletes the file instead of writing an empty list.
            if (items.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            // Во временный файл и атомарной заменой: при сбое посреди записи остаётся
            // прежняя версия, а не пустой или разорванный JSON.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(items.Values.ToList(), Formatting.Indented));
            // File.Replace needs an existing target, so the first write uses Move.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
