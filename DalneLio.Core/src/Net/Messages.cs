/*
 * Serializable message shapes for users and battles: a header carrying only a type name, the user
 * summary, decks, each player's state, the whole game state and single battle events. Every string
 * defaults to empty, and every list or nested object is created up front, so a new instance has no
 * null members.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    [Serializable]
    public sealed class MsgHeader
    {
        public string type = "";
    }

    [Serializable]
    public sealed class UserDto
    {
        public string userId = "";
        public string name = "";
        public string code = "";
        public string status = "";
        public int wins;
        public int losses;
    }

    [Serializable]
    public sealed class DeckDto
    {
        public string name = "";
        public string leaderId = "";
        public List<string> cards = new List<string>();
    }

    [Serializable]
    public sealed class PlayerDto
    {
        public string name = "";
        public bool isAI;
        public int hp;
        public int maxHp;
        public DeckDto deck = new DeckDto();
        public List<string> hand = new List<string>();
        /// <summary>
        /// The count and the hidden flag sit beside the list, so a hand's size can be sent apart
        /// from its contents. The draw pile has the same pattern.
        /// </summary>
        public int handCount;
        public bool handHidden;
        public List<string> drawPile = new List<string>();
        public int drawPileCount;
        public bool drawPileHidden;
        public List<string> discard = new List<string>();
        public int attackBuffPercent;
        public int attackBuffMoves;
        public int shieldPercent;
        public int poisonDamage;
        public int poisonTurns;
        public int totalDamageDealt;
        public int totalHealed;
        public int bestMoveDamage;
        public int movesMade;
    }

    [Serializable]
    public sealed class GameStateDto
    {
        public List<int> cellOwners = new List<int>();
        public List<string> cellCards = new List<string>();
        public List<PlayerDto> players = new List<PlayerDto>();
        public int current;
        public int turnNumber;
        public int consecutivePasses;
        public bool isOver;
        /// <summary>
        /// winner starts at -1, not the default 0.
        /// </summary>
        public int winner = -1;
        public int rngState;
        public bool redacted;
    }

    [Serializable]
    public sealed class BattleEventDto
    {
        public string kind = "";
        public int actor;
        public int target;
        public int x;
        public int y;
        public List<int> positions = new List<int>();
        /// <summary>
        /// A separate flag beside positions, so an empty list and an absent one can be told apart.
        /// </summary>
        public bool hasPositions;
        public int amount;
        public int hpAfter;
        public string cardId = "";
        public bool isCombo;
        /// <summary>
        /// affinityMilli starts at 1000, not 0.
        /// </summary>
        public int affinityMilli = 1000;
        public string message = "";
    }
}
