// Stand-in for Jotunn's ItemManager, PieceManager and LocalizationManager (custom items into ObjectDB, custom pieces into piece tables, translations); not Jotunn's code.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public static event Action OnItemsRegistered;

        public readonly List<CustomItem> Items = new List<CustomItem>();

        // Raised by the host once ObjectDB holds the items (vanilla and custom).
        public static void RaiseItemsRegistered()
        {
            Instance.RegisterItems();
            OnItemsRegistered?.Invoke();
        }

        // A new process: no handlers, no custom items (the host's StandInProcess.Reset).
        public static void StandInReset()
        {
            OnItemsRegistered = null;
            Instance.Items.Clear();
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || Items.Contains(customItem)) return false;
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            RegisterItems();
            return true;
        }

        // Puts every custom item into ObjectDB when it exists.
        public void RegisterItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (CustomItem item in Items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public readonly Dictionary<string, PieceTable> PieceTables = new Dictionary<string, PieceTable>();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        // A new process: no custom tables or pieces (the host's StandInProcess.Reset).
        public static void StandInReset()
        {
            Instance.PieceTables.Clear();
            Instance.Pieces.Clear();
        }

        public bool AddPieceTable(CustomPieceTable customPieceTable)
        {
            PieceTable table = customPieceTable?.PieceTable;
            if (table == null || GetPieceTable(table.name) != null) return false;
            PieceTables[table.name] = table;
            return true;
        }

        // A custom table, or the vanilla table prefab of that name.
        public PieceTable GetPieceTable(string name)
        {
            if (PieceTables.TryGetValue(name, out PieceTable table)) return table;
            return PrefabManager.Cache.GetPrefab<PieceTable>(name);
        }

        // Adds the piece to its table and registers its prefab; a piece without icon or table is skipped.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null) return false;
            PieceTable table = GetPieceTable(customPiece.PieceTable);
            if (customPiece.Piece.m_icon == null || table == null)
            {
                Debug.LogWarning("PieceManager: piece " + customPiece.PiecePrefab.name + " has no icon or no table " + customPiece.PieceTable + "; skipped");
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }
}
