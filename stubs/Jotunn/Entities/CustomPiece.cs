// Stand-in for Jotunn's CustomPiece (a plug-in's build piece, added to a piece table).
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        /// <summary>Name of the piece table it goes in.</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }

        public CustomPiece(GameObject piecePrefab, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig?.PieceTable;
            Category = pieceConfig?.Category;
            if (Piece != null && pieceConfig != null)
            {
                if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
                if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            }
        }

        public bool IsValid() => PiecePrefab != null && Piece != null;

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : base.ToString();
    }
}
