// Stand-in for Jotunn's piece and piece-table configs and the vanilla piece table names; not Jotunn's code.
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; } = "";
        public bool AllowedInDungeons { get; set; }

        // Writes the config onto a piece.
        public void Apply(Piece piece)
        {
            piece.m_name = Name;
            piece.m_description = Description;
            piece.m_icon = Icon;
            piece.m_allowedInDungeons = AllowedInDungeons;
        }
    }

    public class PieceTableConfig
    {
        public bool UseCategories { get; set; } = true;
        public bool CanRemovePieces { get; set; } = true;
    }

    public static class PieceTables
    {
        public const string Hoe = "_HoePieceTable";
    }
}
