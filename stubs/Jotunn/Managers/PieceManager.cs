// Stand-in for Jotunn's PieceManager (the plug-in's build pieces, added to the game's piece tables
// once ObjectDB exists).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        /// <summary>Raised after the plug-in's pieces have been added to their piece tables.</summary>
        public static event Action OnPiecesRegistered;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private bool _registered;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Logger.Source.LogWarning("Custom piece is not valid: " + customPiece);
                return false;
            }
            if (_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.Source.LogWarning($"Custom piece {customPiece} already added");
                return false;
            }
            _pieces.Add(customPiece);
            // A piece is a network prefab too.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
            if (_registered) Register(customPiece);
            return true;
        }

        // ---- host glue: not a Jotunn API ----------------------------------------------

        /// <summary>Adds the pieces to their tables (and later ones as they come), then raises OnPiecesRegistered.</summary>
        public void RegisterPieces()
        {
            if (ObjectDB.instance == null) return;
            _registered = true;
            foreach (CustomPiece piece in _pieces.ToList()) Register(piece);
            PrefabManager.Raise(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        private static void Register(CustomPiece piece)
        {
            PieceConfig config = piece.Config;
            if (config != null)
            {
                if (config.Requirements != null) piece.Piece.m_resources = RequirementConfig.Resolve(config.Requirements);
                if (!string.IsNullOrEmpty(config.CraftingStation)) piece.Piece.m_craftingStation = FindCraftingStation(config.CraftingStation);
                if (!string.IsNullOrEmpty(piece.Category) && Enum.TryParse(piece.Category, true, out Piece.PieceCategory category))
                    piece.Piece.m_category = category;
            }
            PieceTable table = FindPieceTable(piece.PieceTable);
            if (table == null)
            {
                Logger.Source.LogWarning($"Piece table {piece.PieceTable} of piece {piece} not found");
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        /// <summary>The piece table of that name, or the one carried by the tool of that name.</summary>
        internal static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null) continue;
                PieceTable table = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && (table.name == name || item.name == name)) return table;
            }
            return null;
        }

        /// <summary>The crafting station of the prefab of that name; null for none.</summary>
        internal static CraftingStation FindCraftingStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }
    }
}
