// Stand-in for PlantEasily (advize.PlantEasily): the grid of extra placement ghosts shown around
// the player's ghost when planting, each shown only while the player can pay for that many plants.
// Its cost scaling covers the first ingredient only.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Advize_PlantEasily
{
    [BepInPlugin("advize.PlantEasily", "PlantEasily", "2.0.0")]
    public class PlantEasily : BaseUnityPlugin { }

    public static class GhostGrid
    {
        public static int rows = 1, columns = 1;
        public static float spacing = 1f;
        /// <summary>One ghost per grid cell, row by row.</summary>
        public static readonly List<GameObject> ghosts = new();
        private static int baseCost;

        public static void Update(Player player)
        {
            Piece piece = player.GetSelectedPiece();
            if (piece == null || piece.m_resources.Length == 0) return;
            baseCost = piece.m_resources[0].m_amount;
            int index = 0;
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                    UpdateGhost(player, piece, row, column, index++);
            UpdatePieceCost(piece, baseCost, 1);
        }

        /// <summary>Places the ghost of cell index and shows it if the player can pay for index + 1 plants.</summary>
        private static void UpdateGhost(Player player, Piece piece, int row, int column, int index)
        {
            UpdatePieceCost(piece, baseCost, index + 1);
            GameObject ghost = ghosts[index];
            ghost.transform.position = player.transform.position + new Vector3(column * spacing, 0f, row * spacing);
            ghost.SetActive(CanPay(player, piece));
        }

        private static void UpdatePieceCost(Piece piece, int cost, int count) => piece.m_resources[0].m_amount = cost * count;

        private static bool CanPay(Player player, Piece piece)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
            return true;
        }
    }
}
