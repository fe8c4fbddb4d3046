/*
 * xUnit tests of JebJebGo's two search engines over a PartSnapshot built from the parts' fields.
 * The first runs the game's private PartMatchesSearch through reflection on each query and
 * requires the stock-compatible matcher to give the same indices in the same order, and the smart
 * engine the same set in any order. The second fixes the order in which the smart engine ranks its
 * matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using JebJebGo.Core;
using KSP.UI.Screens;
using Xunit;

namespace JebJebGo.Tests
{
    public class SearchEngineTests
    {
        static AvailablePart Part(string name, string title, string tags, string maker, PartCategories category)
        {
            return new AvailablePart { name = name, title = title, tags = tags, manufacturer = maker, category = category };
        }

        /// <summary>
        /// The third PartInput argument flags parts of category none. The engine fills the list
        /// with indices into the parts array, so results compare directly with the game's indices.
        /// </summary>
        static List<int> Run(System.Action<PartSnapshot, string, List<int>> search, AvailablePart[] parts, string query)
        {
            var snapshot = PartSnapshot.Build(parts.Select(p => new PartInput(p.name, p.tags,
                p.category == PartCategories.none, p.title, p.manufacturer)).ToArray());
            var results = new List<int>();
            search(snapshot, query, results);
            return results;
        }

        [Fact]
        public void ParityMatchesTheGamesRule()
        {
            var parts = new[]
            {
                Part("fuelTank", "FL-T400 Fuel Tank", "liquid propellant", "Junkyard", PartCategories.FuelTank),
                Part("mk1pod", "Mk1 Pod", "cockpit", "Kerlington", PartCategories.Pods),
                Part("hidden", "Fuel Tank", "liquid", "Junkyard", PartCategories.none),
                Part("engine", "Reliant Engine", null, null, PartCategories.Engine),
            };
            // Without Awake: only the game's rule is wanted, not a live categorizer.
            var categorizer = RuntimeHelpers.GetUninitializedObject(typeof(PartCategorizer));
            // The overload is picked by its parameters, an AvailablePart and the split terms, as
            // the query is split once per query with the game's own SearchTagSplit.
            var rule = AccessTools.Method(typeof(PartCategorizer), "PartMatchesSearch",
                new[] { typeof(AvailablePart), typeof(string[]) });
            // The queries cover case differences, a manufacturer alone, two terms, a term that
            // matches nothing, and whitespace only.
            foreach (var query in new[] { "FUELTANK", "fuel", "Propellant", "KERLINGTON", "fuel JUNK", "t400 zzz", "  " })
            {
                var terms = BasePartCategorizer.SearchTagSplit(query);
                // Indices come out in ascending order, as the stock matcher must return them. The
                // smart engine ranks its results, so they are sorted before the comparison.
                var game = Enumerable.Range(0, parts.Length)
                    .Where(i => (bool)rule.Invoke(categorizer, new object[] { parts[i], terms })).ToList();
                Assert.Equal(game, Run(new StockCompatibleMatcher().Search, parts, query));
                Assert.Equal(game, Run(new SmartSearchEngine().Search, parts, query).OrderBy(i => i));
            }
        }

        [Fact]
        public void SmartPutsBestMatchesFirst()
        {
            var parts = new[]
            {
                Part("a", "Tank of Fuel", "", "", PartCategories.FuelTank),          // terms start words
                Part("b", "Mystery", "fuel tank", "", PartCategories.FuelTank),      // rest
                Part("c", "Refuel Tanker", "", "", PartCategories.FuelTank),         // terms inside the title
                Part("d", "FUEL TANK", "", "", PartCategories.FuelTank),             // title equals the query
                Part("e", "Big Fuel Tank", "", "", PartCategories.FuelTank),         // terms start words
                Part("f", "Fuel Tank", "", "", PartCategories.none),                 // never
            };
            // Index 3 (d) comes first, 0 (a) and 4 (e) next, then 2 (c) and 1 (b). Index 5 (f) is
            // absent even though its title matches.
            Assert.Equal(new[] { 3, 0, 4, 2, 1 }, Run(new SmartSearchEngine().Search, parts, "fuel Tank"));
        }
    }
}
