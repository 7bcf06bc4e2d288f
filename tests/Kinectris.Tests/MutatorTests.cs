using System.Linq;
using MutatorNamespace;
using UnityEngine;
using Xunit;

namespace Kinectris.Tests
{
    /// <summary>The mutators and power-ups, then the rules they rest on.</summary>
    public class MutatorTests
    {
        // The match's mutator manager.
        private static MutatorManager Mutators => GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();

        // The power-up wheel, open or not.
        private static SelectionWheel Wheel => Object.FindAnyObjectByType<SelectionWheel>(FindObjectsInactive.Include);

        // Each button turns its mutator on (tick) and off (tile); a power-up's button shows and hides both players' icons, dark.
        [Fact]
        public void EachToggleButtonTurnsItsMutatorOnAndOff()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            foreach (string name in new[] { "Floating Blocks", "Bridge Gap", "Bomb", "Gravity", "Fling" })
            {
                // Single fails when the name matches no mutator or more than one.
                Mutator mutator = Object.FindObjectsByType<Mutator>(FindObjectsSortMode.None).Single(m => m.Name == name);
                game.Do($"click {name}");
                Assert.True(mutator.IsEnabled, name);
                Assert.Contains($", {name} (on)", game.Screen);
                // Only power-ups show per-player icons.
                if (mutator is IInteractiveMutator)
                {
                    Assert.Contains($"Cross {name} Icon: dark", game.Screen);
                    Assert.Contains($"Circle {name} Icon: dark", game.Screen);
                }
                game.Do($"click {name}");
                Assert.False(mutator.IsEnabled, name);
                Assert.DoesNotContain($"{name} (on)", game.Screen);
                Assert.DoesNotContain($"{name} Icon", game.Screen);
            }
        }

        // On, floating blocks fill the slider's share of the cells, which can't be played; Regenerate places them anew; off, they go.
        [Fact]
        public void FloatingBlocksFillTheSlidersShareAndRegenerate()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("slide Floating Blocks Spawn Percentage: 30", "click Floating Blocks");
            int[] blocks = Cells("Floating Block");
            // 42 cells at 30 % is 12.6, truncated to 12 blocks.
            Assert.Equal((int)(42 * 30 / 100f), blocks.Length);
            Assert.Equal(blocks.Length, game.Screen.Count(c => c == '#'));
            Assert.All(blocks, i => Assert.False(Game.Playable(i)));
            // The old counters are kept so the test can check they were destroyed; a destroyed
            // Unity object tests false.
            Counter[] old = blocks.Select(Game.CounterAt).ToArray();

            game.Do("click Regenerate");
            int[] regenerated = Cells("Floating Block");
            Assert.Equal(blocks.Length, regenerated.Length);
            Assert.All(old, block => Assert.False(block));
            Assert.NotEqual(blocks, regenerated);

            game.Do("click Floating Blocks");
            Assert.Empty(Cells("Floating Block"));
            Assert.DoesNotContain("#", game.Screen);
        }

        // With Strong gravity the blocks fall to the lowest free cell, and a cross over a block squashes it and takes its cell.
        [Fact]
        public void StrongGravityDropsTheBlocksAndACounterSquashesTheBlockUnderIt()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("slide Floating Blocks Spawn Percentage: 30", "click Floating Blocks");
            int block;
            // This looks for a block on the bottom row (35–41) with an empty cell above it,
            // regenerating until there is one; -1 means none was found.
            while ((block = Enumerable.Range(35, 7).FirstOrDefault(i => Cells("Floating Block").Contains(i) && !Game.CounterAt(i - 7), -1)) < 0)
            {
                game.Do("click Regenerate");
            }
            Counter squashed = Game.CounterAt(block);
            // The cross goes on the cell directly above the block.
            Play(game, block - 7);
            Counter cross = Game.CounterAt(block - 7);

            game.Do("slide Gravity Strength: 1", "click Gravity");
            // The counters have settled once the block is gone, nothing moves, and every counter
            // in the top five rows has a counter under it.
            game.WaitFor(() => !squashed && !Counter.AreAnyCountersMoving && Enumerable.Range(0, 35).All(i => !Game.CounterAt(i) || Game.CounterAt(i + 7)), 20, "the counters to settle");
            Assert.Equal(block, cross.ParentTile.Index);
            // The one squashed block leaves 12 − 1 = 11.
            Assert.Equal((int)(42 * 30 / 100f) - 1, Cells("Floating Block").Length);
            // Only x and y are compared, so a counter's depth offset doesn't matter.
            Assert.All(Cells("Floating Block"), i => Assert.Equal((Vector2)Game.Manager.Cells[i].transform.position, (Vector2)Game.CounterAt(i).transform.position));
        }

        // With the bridge gap slider at 100 a power-up appears at every end of turn and drops a row a turn until it rests;
        // a counter placed on it collects it: the player's icon is lit and, on their turn, the wheel's option can be chosen.
        [Fact]
        public void PowerUpsAppearDropUntilTheyRestAndAreCollected()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // Seeding Unity's random makes the spawn cells the same on every run.
            Random.InitState(3);
            game.Do("click Bridge Gap", "slide Bridge Gap Spawn Percentage: 100");
            Counter followed = null;
            while (!followed)
            {
                int before = Cells("BridgeGap").Length;
                PlayElsewhere(game);
                Assert.Equal(before + 1, Cells("BridgeGap").Length);
                // This picks a power-up that is not yet resting: it is above the bottom row, over
                // an empty cell.
                followed = Cells("BridgeGap").Where(i => i < 35 && !Game.CounterAt(i + 7)).Select(Game.CounterAt).FirstOrDefault();
            }
            // Its column is kept free of plays so that nothing is placed under the power-up while
            // it drops.
            int column = followed.ParentTile.Index % 7, drops = 0;
            while (followed.ParentTile.Index < 35 && !Game.CounterAt(followed.ParentTile.Index + 7))
            {
                int from = followed.ParentTile.Index;
                // This snapshot lets the check tell a counter that arrived during this turn from
                // one that was already there.
                Counter[] standing = Enumerable.Range(0, 42).Select(Game.CounterAt).Where(c => c).ToArray();
                PlayElsewhere(game, column);
                Settle(game);
                bool dropped = followed.ParentTile.Index == from + 7;
                // A power-up that didn't drop must now rest on a counter that came this turn.
                Assert.True(dropped || followed.ParentTile.Index == from && !standing.Contains(Game.CounterAt(from + 7)), "the power-up did not drop a row");
                drops += dropped ? 1 : 0;
            }
            Assert.True(drops > 0);
            // A power-up is collected by playing on its cell, which replaces it with the player's
            // own counter.
            int cell = Cells("BridgeGap").First(Game.Playable);
            Counter collected = Game.CounterAt(cell);
            Player collector = Game.Manager.WhoseTurnIsIt;
            Assert.Contains($"{collector.Name} Bridge Gap Icon: dark", game.Screen);
            Play(game, cell);
            Assert.False(collected);
            Assert.True(Game.CounterAt(cell).CompareTag(collector.Name));
            Assert.Contains($"{collector.Name} Bridge Gap Icon: lit", game.Screen);
            PlayElsewhere(game);
            // One play by the other player brings the turn back to the collector.
            Assert.Same(collector, Game.Manager.WhoseTurnIsIt);
            Assert.True(Option("Bridge Gap").Button.interactable);
            Assert.False(Option("Bomb").Button.interactable);
        }

        // Holding the right button opens the wheel at the pointer; releasing over a collected power-up selects it (helper icon,
        // the cells where it can be used light up); releasing over one not collected selects nothing.
        [Fact]
        public void TheWheelOpensAtThePointerAndSelectsOnlyACollectedPowerUp()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            Random.InitState(5);
            Player holder = CollectByClick(game, "Fling");
            PassTurnTo(game, holder);
            Settle(game);
            game.Do("mouse 700 400", "press right");
            game.WaitFor(() => Wheel.gameObject.activeSelf, 1, "the wheel to open");
            // The wheel opens centred on the pointer.
            Assert.Equal(new Vector2(700, 400), (Vector2)Wheel.transform.position);
            // The offset (+87, −50) from the wheel's centre is the Fling option; Choose uses the
            // same offsets.
            game.Do("mouse 787 350", "release right");
            Assert.False(Wheel.gameObject.activeSelf);
            Assert.Same(Mutators.FlingPowerUp, holder.SelectedPowerUp);
            Assert.Contains("Cursor Helper Icon: lit Fling Icon", game.Screen);
            // With Fling selected, exactly the cells that hold counters are playable.
            Assert.All(Enumerable.Range(0, 42), i => Assert.Equal((bool)Game.CounterAt(i), Game.Playable(i)));

            game.Do("mouse 700 400", "press right");
            game.WaitFor(() => Wheel.gameObject.activeSelf, 1, "the wheel to open");
            // The offset (−87, −50) is the Bomb option, which the holder hasn't collected.
            game.Do("mouse 613 350", "release right");
            Assert.Null(holder.SelectedPowerUp);
            Assert.DoesNotContain("Cursor Helper Icon", game.Screen);
            AssertCellsShowWhetherTheyCanBePlayed();
        }

        // A bomb destroys the counters on its tile and its four neighbours, no others; their cells can be played again; the turn passes.
        [Fact]
        public void TheBombDestroysItsTileAndItsFourNeighbours()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            Random.InitState(7);
            Player holder = CollectByClick(game, "Bomb");
            // Relative to column a, 35–37 is the bottom row, 29 is over 36, 22 is over 29 and 28
            // is over 35. A bomb on 36 reaches 36, 29, 35 and 37, but not 22 (two up) or 28
            // (diagonal).
            int a = FreeColumns(3);
            foreach (int cell in new[] { 35, 36, 37, 29, 22, 28 })
            {
                Play(game, cell + a);
            }
            // The turn is passed outside the three columns so that the setup stays as it is.
            PassTurnTo(game, holder, a, a + 1, a + 2);
            Counter[] hit = new[] { 36, 29, 35, 37 }.Select(i => Game.CounterAt(i + a)).ToArray();
            Counter[] kept = new[] { 22, 28 }.Select(i => Game.CounterAt(i + a)).ToArray();
            Choose(game, "Bomb");
            Assert.All(Enumerable.Range(0, 42), i => Assert.True(Game.Playable(i)));

            Play(game, 36 + a);
            Assert.All(hit, counter => Assert.False(counter));
            Assert.All(kept, counter => Assert.True(counter));
            Assert.False(holder.HasPowerUp(1));
            Assert.Contains($"{holder.Name} Bomb Icon: dark", game.Screen);
            // The bombed bottom-row cells can be played again.
            Assert.All(new[] { 35, 36, 37 }, i => Assert.True(Game.Playable(i + a)));
            AssertCellsShowWhetherTheyCanBePlayed();
        }

        // A bridge gap counter placed between two counters, over an empty cell, is tethered to both and the tethers are drawn.
        [Fact]
        public void ABridgeGapCounterIsTetheredToBothSidesOverAGap()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            Random.InitState(11);
            // A chance of 0 stops new bridge gaps from appearing during setup; CollectByClick
            // spawns its own.
            game.Do("slide Bridge Gap Spawn Percentage: 0");
            Player holder = CollectByClick(game, "Bridge Gap");
            int a = FreeColumns(3);
            // Cell 29 lies between 28 and 30 over the empty 36, so it is playable only with the
            // bridge gap.
            foreach (int cell in new[] { 35, 37, 28, 30 })
            {
                Play(game, cell + a);
            }
            PassTurnTo(game, holder, a, a + 1, a + 2);
            Assert.False(Game.Playable(29 + a));
            Choose(game, "Bridge Gap");
            Assert.True(Game.Playable(29 + a));

            Play(game, 29 + a);
            Counter bridge = Game.CounterAt(29 + a);
            Assert.True(bridge.CompareTag(holder.Name));
            Assert.False(Game.CounterAt(36 + a));
            // The tethers are listed left neighbour first, then right.
            Assert.Equal(new[] { Game.CounterAt(28 + a), Game.CounterAt(30 + a) }, bridge.Tethers.Select(t => t.connectedCounter));
            Assert.Contains($"Tethers drawn: {29 + a}-{28 + a}, {29 + a}-{30 + a}", game.Screen);
        }

        // Fling: a click off a counter's centre throws it away from the pointer; it moves, settles in a cell, and then the turn passes.
        [Fact]
        public void FlingThrowsTheCounterAwayFromThePointerUntilItSettles()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            Random.InitState(13);
            Player holder = CollectByClick(game, "Fling");
            int a = FreeColumns(2);
            // If the holder is to move, they play elsewhere, so the opponent places the counter at
            // 36 + a and the holder gets the next turn.
            if (Game.Manager.WhoseTurnIsIt == holder)
            {
                PlayElsewhere(game, a, a + 1);
            }
            Play(game, 36 + a);
            Counter flung = Game.CounterAt(36 + a);
            Choose(game, "Fling");
            int turn = Game.Manager.Turn;

            // Columns are 100 px apart, and column 3 is centred at x 960. Cell 36 + a is in column
            // 1 + a, so its centre is 960 + 100 × (a − 2). The extra 30 puts the pointer right of
            // centre, which throws the counter left.
            game.Do($"click Cell {36 + a} at {960 + 100 * (a - 2) + 30} 290");
            Assert.True(flung.IsMoving);
            // The turn does not pass while the flung counter is still moving.
            Assert.Equal(turn, Game.Manager.Turn);
            game.WaitFor(() => Game.Manager.Turn != turn, 20, "the turn to pass");
            Assert.False(flung.IsMoving);
            // A column below a + 1 is left of the column the counter started in.
            Assert.True(flung.ParentTile.Index % 7 < a + 1, "the counter was not thrown left");
            Assert.Same(flung, flung.ParentTile.Counter);
            Assert.Equal((Vector2)flung.ParentTile.transform.position, (Vector2)flung.transform.position);
            Assert.False(Game.CounterAt(36 + a));
        }

        // Under gravity a counter thrown straight up into the ceiling falls back: it stops where it rests, not where it turns.
        [Fact]
        public void AFlungCounterUnderGravityStopsOnlyWhereItRests()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("click Fling", "click Gravity");
            Game.Manager.PlaceCounter(36);
            Counter flung = Game.CounterAt(36);
            Game.Manager.WhoseTurnIsIt.Collect(Mutators.FlingPowerUp);
            // The pointer is at the centre x of column 1 (760), which holds cell 36.
            game.Do("mouse 760 190");
            bool placed = false;
            Mutators.FlingPowerUp.Use(36, ref placed);
            // The cap of 1000 frames × 0.01 s stops the loop after 10 s of game time if the
            // counter never rests.
            for (int frame = 0; flung.IsMoving && frame < 1000; frame++)
            {
                Engine.Frame(0.01f);
            }
            Assert.False(flung.IsMoving);
            Assert.Same(flung, Game.CounterAt(36));
        }

        // The bridge gap is valid between counters or a counter and the edge, even over a gap, not beside an empty cell;
        // its tiles light exactly those cells, and only for a player who holds it.
        [Fact]
        public void BridgeGapPlacementAndTiles()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // Counters 35, 37 and 40 sit on the bottom row, 28 over 35 and 30 over 37. Cell 29
            // bridges 28 and 30 over a gap, 36 bridges 35 and 37, and 41 lies between 40 and the
            // edge. Every other listed cell has an empty cell beside it.
            foreach (int cell in new[] { 35, 28, 37, 30, 40 })
            {
                Game.Manager.PlaceCounter(cell);
            }
            BridgeGapMutator bridge = Mutators.BridgeGapPowerUp;
            int[] valid = { 29, 36, 41 };
            Assert.All(new[] { 21, 29, 31, 34, 36, 38, 39, 41 }, i => Assert.Equal(valid.Contains(i), bridge.IsPlacementValid(Game.Manager.Cells[i])));

            bool[] before = Enumerable.Range(0, 42).Select(Game.Playable).ToArray();
            // The current player doesn't hold the bridge gap yet, so toggling must change nothing.
            bridge.ToggleTiles();
            Assert.Equal(before, Enumerable.Range(0, 42).Select(Game.Playable));
            Game.Manager.WhoseTurnIsIt.Collect(bridge);
            bridge.ToggleTiles();
            Assert.Equal(valid, Enumerable.Range(0, 42).Where(Game.Playable));
        }

        // The bomb is valid anywhere and lights every cell; the fling is valid on a counter the gravity strength can move and
        // lights the cells with counters; neither lights anything for a player who doesn't hold it.
        [Fact]
        public void BombAndFlingPlacementAndTiles()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // 42 cells at 3 % is 1.26, so exactly one block appears.
            game.Do("slide Floating Blocks Spawn Percentage: 3", "click Floating Blocks");
            int block = Cells("Floating Block").Single();
            // The counter goes on the bottom row at 35, or at 36 if the block is there; empty is
            // the first cell holding neither.
            int counter = block == 35 ? 36 : 35, empty = Enumerable.Range(0, 42).First(i => i != block && i != counter);
            Game.Manager.PlaceCounter(counter);
            BombMutator bomb = Mutators.BombPowerUp;
            FlingMutator fling = Mutators.FlingPowerUp;
            Assert.All(new[] { block, counter, empty }, i => Assert.True(bomb.IsPlacementValid(Game.Manager.Cells[i])));
            Assert.True(fling.IsPlacementValid(Game.Manager.Cells[counter]));
            Assert.False(fling.IsPlacementValid(Game.Manager.Cells[empty]));
            // At the default gravity strength, a block is too heavy to fling.
            Assert.False(fling.IsPlacementValid(Game.Manager.Cells[block]));
            game.Do("slide Gravity Strength: 1");
            Assert.True(fling.IsPlacementValid(Game.Manager.Cells[block]));

            bool[] before = Enumerable.Range(0, 42).Select(Game.Playable).ToArray();
            bomb.ToggleTiles();
            fling.ToggleTiles();
            Assert.Equal(before, Enumerable.Range(0, 42).Select(Game.Playable));
            Game.Manager.WhoseTurnIsIt.Collect(bomb);
            bomb.ToggleTiles();
            Assert.All(Enumerable.Range(0, 42), i => Assert.True(Game.Playable(i)));
            Game.Manager.WhoseTurnIsIt.Collect(fling);
            fling.ToggleTiles();
            // The cells are sorted to match the ascending order of Where.
            Assert.Equal(new[] { block, counter }.OrderBy(i => i), Enumerable.Range(0, 42).Where(Game.Playable));
        }

        // ShouldSpawn: never while disabled; never twice in a row for the same player; otherwise as often as the chance says.
        [Fact]
        public void PowerUpsSpawnByChanceButNeverTwiceInARowForOnePlayer()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            IInteractiveMutator powerUp = Mutators.BombPowerUp;
            // The arguments are (enabled, chance in percent, player): player 0 can't get a second
            // spawn in a row, and player 1 can.
            Assert.False(powerUp.ShouldSpawn(false, 100, 0));
            Assert.True(powerUp.ShouldSpawn(true, 100, 0));
            Assert.False(powerUp.ShouldSpawn(true, 100, 0));
            Assert.True(powerUp.ShouldSpawn(true, 100, 1));
            Random.InitState(1);
            // Players 2–1001 are all distinct, so only chance decides. At 25 %, about 250 of 1000
            // spawn, and the seed fixes the count.
            int spawned = Enumerable.Range(2, 1000).Count(player => powerUp.ShouldSpawn(true, 25, player));
            Assert.InRange(spawned, 200, 320);
        }

        // ShouldFall: only with gravity on and strong enough for the counter, over an empty cell; ShouldSquashCounterBelow:
        // only a heavier counter over a non-player counter.
        [Fact]
        public void CountersFallAndSquashByTheirGravityStrengthAndMass()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("slide Floating Blocks Spawn Percentage: 3", "click Floating Blocks");
            Counter original = Game.CounterAt(Cells("Floating Block").Single());
            // Blocks sit at 29, 37, 31, 32 and 39, crosses at 28, 30, 38, 40, 41 and 34. Each name
            // below gives what lies under that counter, seven cells on.
            Counter[] blocks = new[] { 29, 37, 31, 32, 39 }.Select(i => Put(original, i)).ToArray();
            Counter[] crosses = new[] { 28, 30, 38, 40, 41, 34 }.Select(i => { Game.Manager.PlaceCounter(i); return Game.CounterAt(i); }).ToArray();
            // Unity's Destroy takes effect only after the frame, hence the frame that follows.
            Object.Destroy(original.gameObject);
            game.Host.Frame();
            Counter crossOverGap = crosses[0], blockOverGap = blocks[0], crossOverBlock = crosses[1], blockOverCross = blocks[2], blockOverBlock = blocks[3], crossOnFloor = crosses[3], crossOverCross = crosses[5];
            Counter[] all = blocks.Concat(crosses).ToArray();
            Assert.All(all, c => Assert.False(c.ShouldFall(false) || c.ShouldSquashCounterBelow()));

            // At the default strength, crosses fall and blocks don't.
            Mutators.GravityMutator.OnToggleActiveState();
            Assert.True(crossOverGap.ShouldFall(false));
            Assert.False(blockOverGap.ShouldFall(false));
            Assert.True(crossOverBlock.ShouldSquashCounterBelow());
            Assert.True(crossOverBlock.ShouldFall(false));
            Assert.All(new[] { blockOverCross, crossOnFloor, crossOverCross }, c => Assert.False(c.ShouldFall(false) || c.ShouldSquashCounterBelow()));

            // Strength 1 lets blocks fall too, yet a block over a block still doesn't squash it.
            Mutators.GravityMutator.Slider.value = 1;
            Assert.True(blockOverGap.ShouldFall(false));
            Assert.All(new[] { blockOverCross, blockOverBlock, crossOnFloor, crossOverCross }, c => Assert.False(c.ShouldFall(false) || c.ShouldSquashCounterBelow()));
        }

        // A bomb reaches its tile's up, down, left and right neighbours, never across the grid's edge into the next or previous row.
        [Fact]
        public void ABombDoesNotReachAcrossTheGridsEdge()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("click Bomb");
            BombMutator bomb = Mutators.BombPowerUp;
            Game.Manager.WhoseTurnIsIt.Collect(bomb);
            // Cells 41, 34 and 27 are in the last column. A bomb on 35 (first column) reaches 28
            // and 36, but not 34, which is 35 − 1 in the row above.
            foreach (int cell in new[] { 41, 34, 27, 35, 28, 36 })
            {
                Game.Manager.PlaceCounter(cell);
            }
            bool placed = false;
            bomb.Use(35, ref placed);
            game.Host.Frame();
            Assert.Equal(new[] { 27, 34, 41 }, Enumerable.Range(0, 42).Where(i => Game.CounterAt(i)));

            Game.Manager.PlaceCounter(35);
            // A bomb on 34 reaches 27, 41 and 33, but not 35 = 34 + 1, which starts the next row.
            bomb.Use(34, ref placed);
            game.Host.Frame();
            Assert.Equal(new[] { 35 }, Enumerable.Range(0, 42).Where(i => Game.CounterAt(i)));
        }

        // Tethers join a bridge gap counter to the counters on both sides and are drawn; destroying a tethered counter releases its tethers.
        [Fact]
        public void TethersAreMadeAndReleasedWhenATetheredCounterIsDestroyed()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("click Bridge Gap");
            BridgeGapMutator bridge = Mutators.BridgeGapPowerUp;
            Game.Manager.WhoseTurnIsIt.Collect(bridge);
            // Each bridge gap at 36 and 40 lies between two of these counters.
            foreach (int cell in new[] { 35, 37, 39, 41 })
            {
                Game.Manager.PlaceCounter(cell);
            }
            bool placed = false;
            bridge.Use(36, ref placed);
            bridge.Use(40, ref placed);
            Counter[] first = { Game.CounterAt(35), Game.CounterAt(36), Game.CounterAt(37) };
            Counter[] second = { Game.CounterAt(39), Game.CounterAt(40), Game.CounterAt(41) };
            Assert.All(first.Concat(second), c => Assert.True(c.IsTethered));
            Assert.Equal(2, first[1].Tethers.Count);
            game.Host.Frame();
            Assert.Contains("Tethers drawn: 36-35, 36-37, 40-39, 40-41", game.Screen);

            Object.Destroy(first[0].gameObject);
            // Destroying one end of the first bridge and the whole second bridge.
            Object.Destroy(second[1].gameObject);
            game.Host.Frame();
            Assert.Equal(new[] { first[2] }, first[1].Tethers.Select(t => t.connectedCounter));
            Assert.False(second[0].IsTethered || second[2].IsTethered);
            // Removing "\r" lets the newline match on either line ending.
            Assert.Contains("Tethers drawn: 36-37\n", game.Screen.Replace("\r", ""));

            Object.Destroy(first[2].gameObject);
            game.Host.Frame();
            Assert.False(first[1].IsTethered);
            Assert.DoesNotContain("Tethers drawn", game.Screen);
        }

        // The cells holding the counters with a tag.
        private static int[] Cells(string tag) => Enumerable.Range(0, 42).Where(i => Game.CounterAt(i) && Game.CounterAt(i).CompareTag(tag)).ToArray();

        // A wheel option.
        private static SelectionWheelOption Option(string name) => Object.FindObjectsByType<SelectionWheelOption>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(o => o.OptionName == name);

        // Waits until no counter moves.
        private static void Settle(Game game) => game.WaitFor(() => !Counter.AreAnyCountersMoving, 15, "the counters to rest");

        // Plays a cell once the counters rest.
        private static void Play(Game game, int cell)
        {
            // The cell is played only once nothing moves, because the turn doesn't pass while a
            // counter is moving.
            Settle(game);
            game.Play(cell);
        }

        // Plays the first empty playable cell outside some columns.
        private static void PlayElsewhere(Game game, params int[] columns)
        {
            Settle(game);
            Play(game, Enumerable.Range(0, 42).First(i => Game.Playable(i) && !Game.CounterAt(i) && !columns.Contains(i % 7)));
        }

        // Plays elsewhere if it is not the player's turn.
        private static void PassTurnTo(Game game, Player player, params int[] columns)
        {
            if (Game.Manager.WhoseTurnIsIt != player)
            {
                PlayElsewhere(game, columns);
            }
        }

        // The first of some neighbouring columns without counters.
        private static int FreeColumns(int count) => Enumerable.Range(0, 8 - count).First(a => Enumerable.Range(0, 42).All(i => i % 7 < a || i % 7 >= a + count || !Game.CounterAt(i)));

        // Turns a power-up on, spawns its counter as the timeline does, plays elsewhere until it rests and collects it; returns the collector.
        private static Player CollectByClick(Game game, string name)
        {
            Mutator powerUp = Object.FindObjectsByType<Mutator>(FindObjectsSortMode.None).Single(m => m.Name == name);
            game.Do($"click {name}");
            // Counter tags drop the spaces: "Bridge Gap" becomes "BridgeGap".
            string tag = name.Replace(" ", "");
            int[] before = Cells(tag);
            powerUp.GenerateCounters();
            // The new counter is found by difference; Single fails unless exactly one was spawned.
            Counter counter = Game.CounterAt(Cells(tag).Except(before).Single());
            Settle(game);
            while (!Game.Playable(counter.ParentTile.Index))
            {
                // Plays stay out of the power-up's column so that nothing covers it before it can
                // be played.
                PlayElsewhere(game, counter.ParentTile.Index % 7);
                Settle(game);
            }
            // The collector is whoever is to move when the cell becomes playable.
            Player collector = Game.Manager.WhoseTurnIsIt;
            Play(game, counter.ParentTile.Index);
            Assert.True(collector.HasPowerUp(((IInteractiveMutator)powerUp).PowerUpIndex));
            return collector;
        }

        // Opens the wheel and releases over an option.
        private static void Choose(Game game, string option)
        {
            Settle(game);
            game.Do("mouse 960 540", "press right");
            game.WaitFor(() => Wheel.gameObject.activeSelf, 1, "the wheel to open");
            // These are offsets from the centre (960, 540): Bridge Gap (0, +100), Bomb (−87, −50),
            // and Fling (+87, −50) for any other name.
            string at = option == "Bridge Gap" ? "960 640" : option == "Bomb" ? "873 490" : "1047 490";
            game.Do($"mouse {at}", "release right");
        }

        // Every empty cell is playable exactly when it is on the bottom row or over a counter that is not a power-up.
        private static void AssertCellsShowWhetherTheyCanBePlayed()
        {
            foreach (int i in Enumerable.Range(0, 42).Where(i => !Game.CounterAt(i)))
            {
                Counter below = i < 35 ? Game.CounterAt(i + 7) : null;
                // A power-up does not let a counter be placed on top of it.
                Assert.True((i >= 35 || below && below.CounterType != Counter.CounterTypes.PowerUp) == Game.Playable(i), $"cell {i} shows the wrong state");
            }
        }

        // A copy of a counter on a cell.
        private static Counter Put(Counter like, int cell)
        {
            // The copy is moved one unit along −z, so position checks compare only x and y.
            Counter counter = Object.Instantiate(like.gameObject, Game.Manager.Cells[cell].transform.position + Vector3.back, Quaternion.identity).GetComponent<Counter>();
            // The copy is assigned to its tile so that it is found through the cell.
            counter.AssignToTile(cell);
            return counter;
        }
    }
}
