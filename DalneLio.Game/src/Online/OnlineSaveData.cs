/*
 * Serializable data kept on the device for online play: a list of accounts, each with server, user
 * id, token, code and name, plus the last name used, the ids of matches already rewarded, and the
 * deck id and slot used to enter a match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalneLio.Game.Online
{
    /// <summary>
    /// 端末に残すオンラインの状態。トークンがある間は次も同じアカウントで入れる。
    /// </summary>
    [Serializable]
    public sealed class OnlineSaveData
    {
        public int version = 1;
        public List<OnlineAccount> accounts = new();
        public string lastName = "";
        public List<string> rewardedMatches = new();

        // 出陣に使ったデッキ
        public string deckId = "";
        public int deckSlot = -1;
    }

    [Serializable]
    public sealed class OnlineAccount
    {
        public string server = "";
        public string userId = "";
        public string token = "";
        public string code = "";
        public string name = "";
    }
}
