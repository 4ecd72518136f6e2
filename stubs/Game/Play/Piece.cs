// Stand-in for Valheim's Piece (a buildable thing and its cost) and PieceTable (a tool's build menu); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        Max = 4,
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public bool m_clipEverything;
    public bool m_allowedInDungeons;
    public float m_extraPlacementDistance;
    public EffectList m_placeEffect = new EffectList();
    public bool m_invalidPlacementHighlight;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The amount for building or crafting at quality 1, and per level for an upgrade.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    // Tints the placement ghost red; without rendering only the state is kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHighlight = enabled;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public HashSet<Piece> m_enabledPieces = new HashSet<Piece>();
    public int m_selectedCategory;
    public int[] m_selectedPiece = new int[(int)Piece.PieceCategory.Max];

    // Rebuilds the menu: the known pieces, by category, and those the player can pay for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_enabledPieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name)) continue;
            bool canPay = noPlacementCost || player == null || player.HaveRequirements(piece);
            if (hideUnavailable && !canPay) continue;
            int category = m_useCategories ? (int)piece.m_category : 0;
            m_availablePiecesByCategory[category].Add(piece);
            m_availablePieces.Add(piece);
            if (canPay) m_enabledPieces.Add(piece);
        }
    }

    public Piece GetSelectedPiece()
    {
        if (m_selectedCategory < 0 || m_selectedCategory >= m_availablePiecesByCategory.Count) return null;
        List<Piece> pieces = m_availablePiecesByCategory[m_selectedCategory];
        int index = m_selectedPiece[m_selectedCategory];
        return index >= 0 && index < pieces.Count ? pieces[index] : null;
    }

    // Selects an available piece by its prefab name or its m_name.
    public bool SelectPiece(string name)
    {
        for (int category = 0; category < m_availablePiecesByCategory.Count; category++)
        {
            List<Piece> pieces = m_availablePiecesByCategory[category];
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].name != name && pieces[i].m_name != name) continue;
                m_selectedCategory = category;
                m_selectedPiece[category] = i;
                return true;
            }
        }
        return false;
    }
}
