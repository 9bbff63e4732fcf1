// The rules that need no server: mode keys, the match goal, the offline wallet, gear charges and objectives.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class CoreRulesTests : EngineTest
    {
        [Fact]
        public void ModeKeysRoundTripAndCountPlayers()
        {
            // The four online modes each keep their key through ToModeKey and FromModeKey.
            foreach (var mode in new[] { GameMode.OneVsOne, GameMode.TwoVsTwo, GameMode.FiveVsFive, GameMode.FreeForAll })
                Assert.Equal(mode, mode.ToModeKey().FromModeKey());
            // Solo has no key, and an unknown key such as "3v3" or a null key both read back as
            // Solo.
            Assert.Null(GameMode.Solo.ToModeKey());
            Assert.Equal(GameMode.Solo, "3v3".FromModeKey());
            Assert.Equal(GameMode.Solo, ((string)null).FromModeKey());
            // Solo counts one player and free-for-all counts four, the same as two-versus-two.
            Assert.Equal(new[] { 1, 2, 4, 10, 4 }, new[] { GameMode.Solo, GameMode.OneVsOne, GameMode.TwoVsTwo, GameMode.FiveVsFive, GameMode.FreeForAll }.Select(m => m.PlayerCount()));
            Assert.False(GameMode.FreeForAll.IsTeamMode());
            Assert.True(GameMode.TwoVsTwo.HasTeammates());
        }

        [Fact]
        public void SoloGoalWinsOnceForTeamZero()
        {
            // The mode is set before the GameManager is added, and in Solo a local report alone
            // decides the match.
            GlobalScript.CurrentGameMode = GameMode.Solo;
            new GameObject("GameManager").AddComponent<GameManager>();
            var wins = new List<int>();
            // The event is static, so the handler is removed in finally to keep it from seeing
            // later tests even if an assert throws.
            GameManager.OnMatchWon += wins.Add;
            try
            {
                GameManager.ReportLocalPlayerReachedGoal();
                GameManager.ReportLocalPlayerReachedGoal();
                // A second report and a later RaiseMatchWon(1) add nothing: only the first
                // decision counts, so wins stays [0] and team 0 keeps the win.
                GameManager.RaiseMatchWon(1);
            }
            finally { GameManager.OnMatchWon -= wins.Add; }

            Assert.Equal(new[] { 0 }, wins);
            Assert.True(GameManager.MatchOver);
            Assert.Equal(0, GameManager.WinningTeam);
        }

        [Fact]
        public void OnlineGoalWithoutArbiterDecidesNothing()
        {
            GlobalScript.CurrentGameMode = GameMode.OneVsOne;
            new GameObject("GameManager").AddComponent<GameManager>();
            // In an online mode with no arbiter, the local report leaves the match open.
            GameManager.ReportLocalPlayerReachedGoal();
            Assert.False(GameManager.MatchOver);
        }

        [Fact]
        public void OfflineWalletSeedsSpendsAndRefuses()
        {
            var changes = new List<(CurrencyType, int)>();
            void OnChanged(CurrencyType c, int v) => changes.Add((c, v));
            Wallet.Changed += OnChanged;
            try
            {
                // The offline wallet starts at 10000 coins.
                Assert.Equal(10000, Wallet.Get(CurrencyType.Coins));
                Assert.True(Wallet.TrySpend(CurrencyType.Coins, 400));
                // After 400 is spent, 9600 is left, so 9601 is one over and refused, and a
                // negative spend is refused too.
                Assert.False(Wallet.TrySpend(CurrencyType.Coins, 9601));
                Assert.False(Wallet.TrySpend(CurrencyType.Coins, -5));
                // Taking away more gems than are held leaves 0 and does not go below it.
                Wallet.Add(CurrencyType.Gems, -100);
            }
            finally { Wallet.Changed -= OnChanged; }

            Assert.Equal(9600, Wallet.Get(CurrencyType.Coins));
            Assert.Equal(0, Wallet.Get(CurrencyType.Gems));
            // Refused spends raise no event; only the accepted spend and the gem change report,
            // each with the new total.
            Assert.Equal(new[] { (CurrencyType.Coins, 9600), (CurrencyType.Gems, 0) }, changes);
        }

        [Fact]
        public void GearChargesStartAtTenAndSpendToNothing()
        {
            var changes = new List<(PowerUp, int)>();
            void OnChanged(PowerUp p, int v) => changes.Add((p, v));
            GearCharges.Changed += OnChanged;
            try
            {
                // Dash starts at DefaultCharges, and one spend takes it to 9.
                Assert.Equal(GearCharges.DefaultCharges, GearCharges.Get(PowerUp.Dash));
                Assert.True(GearCharges.TrySpend(PowerUp.Dash));
                // A negative Set stores 0 and reports 0, so the spend that follows is refused and
                // raises no event.
                GearCharges.Set(PowerUp.Cloak, -3);
                Assert.False(GearCharges.TrySpend(PowerUp.Cloak));
            }
            finally { GearCharges.Changed -= OnChanged; }

            Assert.Equal(9, GearCharges.Get(PowerUp.Dash));
            Assert.Equal(new[] { (PowerUp.Dash, 9), (PowerUp.Cloak, 0) }, changes);
        }

        [Fact]
        public void ObjectivesEarnTheirBonusAndFailWhenTheRunEndsUnmet()
        {
            var set = ScriptableObject.CreateInstance<MatchObjectiveSet>();
            // A coin objective with target 3 and reward 5, and a reach-the-top objective worth 10
            // with no target.
            set.objectives.Add(new MatchObjective { type = MatchObjectiveType.CollectCoins, target = 3, reward = 5 });
            set.objectives.Add(new MatchObjective { type = MatchObjectiveType.ReachTheTop, reward = 10 });
            MatchSession.Begin(set);

            CoinTracker.Add(3);
            // States are read after an explicit Refresh once the three coins are in.
            MatchObjectives.Refresh();
            Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(0));
            Assert.Equal(MatchObjectiveState.Open, MatchObjectives.StateOf(1));
            Assert.Equal(5, MatchObjectives.BonusEarned);

            // Finishing the run fails the objective still open, and the bonus stays at the 5
            // already earned, which is also what MatchCoinsService holds.
            MatchSession.Finish(winningTeam: 1);
            Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(1));
            Assert.Equal(5, MatchObjectives.BonusEarned);
            Assert.Equal(5, MatchCoinsService.ObjectiveBonus);
        }
    }
}
