/*
 * Runs ConfigManager against files under the test run's base directory. A games list written as
 * JSON text must read back through GameList, and image bytes saved under a name must come back
 * from the path GetImagePath gives for that name. With no games file, a default document must be
 * returned.
 */
using System;
using System.IO;
using System.Linq;
using CallaRio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaRio.Tests
{
    public class ConfigManagerTests
    {
        private static readonly string GamesJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "games.json");

        [Fact]
        public void WrittenGamesJsonReadsBackThroughGameListWithGamesAndServers()
        {
            string json = "{\"servers\":[{\"game_mo\":2,\"game_nodes\":{\"GameA\":{\"server_name\":\"East\",\"node_name\":\"N1\",\"game_path\":\"\"}}}]," +
                          "\"games\":[{\"name\":\"GameA\",\"imageUrl\":\"a.png\"},{\"name\":\"GameB\",\"imageUrl\":\"b.png\"}]}";
            ConfigManager.WriteGamesJson(json);

            var list = JsonConvert.DeserializeObject<GameList>(ConfigManager.ReadGamesJson());

            Assert.Equal(new[] { "GameA", "GameB" }, list.games.Select(g => g.name));
            Assert.Equal("b.png", list.games[1].imageUrl);
            // Each server entry is expected to come back as a raw JObject, so its fields are read
            // by key and cast.
            var server = Assert.IsType<JObject>(Assert.Single(list.servers));
            Assert.Equal(2, (int)server["game_mo"]);
            Assert.Equal("N1", (string)server["game_nodes"]["GameA"]["node_name"]);
        }

        [Fact]
        public void SavedGameImageIsFoundAtItsImagePath()
        {
            var bytes = new byte[] { 1, 2, 3 };
            ConfigManager.SaveGameImage("gamea.png", bytes);

            Assert.Equal(bytes, File.ReadAllBytes(ConfigManager.GetImagePath("gamea.png")));
        }

        [Fact]
        public void NoFileGivesTheDefaultShape()
        {
            // File.Delete throws no error when the file is absent, so this step works whether or
            // not another test wrote games.json first.
            File.Delete(GamesJson);

            var config = JObject.Parse(ConfigManager.ReadGamesJson());

            Assert.Equal(1, (int)config["servers"][0]["game_mo"]);
            Assert.Empty((JObject)config["servers"][0]["game_nodes"]);
            Assert.Empty((JArray)config["games"]);
        }
    }
}
