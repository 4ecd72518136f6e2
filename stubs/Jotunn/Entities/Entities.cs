// Stand-in for Jotunn's entities: a custom item cloned from a vanilla one, a custom piece, a custom piece table and a localization; not Jotunn's code.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public global::ItemDrop ItemDrop { get; }

        // A copy of the vanilla item with its own item data, named name.
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (basePrefab == null) return;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<global::ItemDrop>();
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public global::Piece Piece { get; }
        public string PieceTable { get; }

        // An empty networked piece (a placeholder cube with a ZNetView and a Piece) set up from the config.
        public CustomPiece(string name, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.AddComponent<global::Piece>();
            pieceConfig.Apply(Piece);
            PieceTable = pieceConfig.PieceTable;
        }
    }

    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public global::PieceTable PieceTable { get; }

        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTablePrefab.transform.SetParent(PrefabManager.Instance.PrefabContainer.transform, false);
            PieceTable = PieceTablePrefab.AddComponent<global::PieceTable>();
            PieceTable.m_useCategories = config.UseCategories;
            PieceTable.m_canRemovePieces = config.CanRemovePieces;
        }
    }

    public class CustomLocalization
    {
        public readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!m_translations.TryGetValue(language, out Dictionary<string, string> table))
                m_translations[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> entry in translations) table[entry.Key] = entry.Value;
        }
    }
}
