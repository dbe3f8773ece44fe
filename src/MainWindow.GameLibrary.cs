/*
 * Loads the game library from the JSON config into _games and rebuilds the card panel for the
 * current page. LoadGames parses the text twice: once dynamically to probe for the games and
 * servers keys, then into a typed GameList. It also copies the first server's game_mo into
 * GlobalData before refreshing the cards. Any exception empties the list, refreshes the panel and
 * shows an error toast. LoadGameImage resolves an image path to a frozen bitmap, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CallaRio.Models;
using Newtonsoft.Json;
using ZXing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MemoryStream = System.IO.MemoryStream;
using Point = System.Windows.Point;
using VerticalAlignment = System.Windows.VerticalAlignment;
using SystemColors = System.Windows.SystemColors;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void LoadGames()
        {
            try
            {
                var jsonContent = ConfigManager.ReadGamesJson();
                var jsonObject = JsonConvert.DeserializeObject<dynamic>(jsonContent);

                // When the games key is absent, this path returns before UpdateGameCards, so the
                // panel is not rebuilt here.
                if (jsonObject == null || jsonObject.games == null)
                {
                    _games = new List<Game>();
                    return;
                }

                var gameList = JsonConvert.DeserializeObject<GameList>(jsonContent);
                _games = gameList.games;
            
                // Only the first server entry is read.
                if (jsonObject.servers != null && jsonObject.servers.Count > 0)
                {
                    GlobalData.Instance.GameMo = jsonObject.servers[0].game_mo;
                }
                
                UpdateGameCards();
            }
            catch (Exception)
            {
                _games = new List<Game>();
                // 卡片随空列表刷新，并告知读取失败 / the cards follow the emptied list, and the failure is shown
                UpdateGameCards();
                Toast.Show(ToastType.Error, "读取游戏库失败");
            }
        }

        internal static BitmapImage LoadGameImage(string relativeImagePath)
        {
            try
            {
                var fullPath = ConfigManager.GetImagePath(relativeImagePath);
                if (File.Exists(fullPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the using block can close
                    // the file afterwards without losing the image.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    
                    using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    {
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
            }
            
            // A missing file or any load error ends here, so callers must handle a null image.
            return null;
        }

        private void UpdateGameCards()
        {
            var gameCardsPanel = FindName("GameCardsPanel") as WrapPanel;
            if (gameCardsPanel == null) return;
            
            gameCardsPanel.Children.Clear();
            
            if (_games == null) return;
            
            // With a page size of 8, page 2 gives startIndex 8, so games 9 to 16 are shown.
            int startIndex = (currentPage - 1) * GAMES_PER_PAGE;
            var currentPageGames = _games.Skip(startIndex).Take(GAMES_PER_PAGE).ToList();
            
            foreach (var game in currentPageGames)
            {
                var gameCard = CreateGameCard(game);
                gameCardsPanel.Children.Add(gameCard);
            }
            
            // The add card appears only when the page has free space, including on an empty page
            // 1, where it is the only card.
            if (currentPageGames.Count < GAMES_PER_PAGE)
            {
                var addCard = CreateAddGameCard();
                gameCardsPanel.Children.Add(addCard);
            }
        }
    }
}
