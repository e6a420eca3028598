/*
 * Runs the update check and the game-library screen. CheckUpdate resolves the update address,
 * locks its button while it reads the release feed, and compares the feed's version with the
 * running assembly's normalized version to decide whether to offer a download. Library actions
 * (store discovery, manual add, enable toggle) change gameLibrary, save it, re-render, then call
 * TickGameOn. The checkingUpdate and discoveringGames flags stop overlapping runs, and
 * optionsClosed stops UI writes after an await once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        private async void CheckUpdateOnce()
        {
            // Skipped while the UI is being rendered or when the user has turned update checks
            // off.
            if (renderingUi || !preferences.CheckUpdates) return;
            await CheckUpdate();
        }

        private async Task CheckUpdate()

        {
            if (checkingUpdate || optionsClosed) return;
            Uri address;
            // A throw here means the channel is invalid; a null address means there is no channel,
            // so SyncUpdates sets up the UI instead.
            try { address = UpdateAddress(); }
            catch { SetText("UpdateState", "O canal de atualizações desta edição não é válido. Solicite um novo instalador ao autor."); return; }
            if (address == null) { SyncUpdates(); return; }

            checkingUpdate = true;
            // Cleared first so a failed or up-to-date check never leaves an earlier release
            // offered for download.
            availableRelease = null;
            Control<Button>("CheckUpdateButton").IsEnabled = false;
            Control<Button>("DownloadUpdateButton").Visibility = Visibility.Collapsed;
            Control<Button>("NavAbout").Content = "Sobre o DORRIREX Boost  ·  v0.8.1";
            SetText("UpdateNotes", "");
            SetText("UpdateState", "Procurando uma nova versão…");
            try
            {
                var release = await ReadRelease(address, updateCancellation.Token);
                // The window may have closed during the await; returning here skips UI writes, but
                // finally still resets checkingUpdate.
                if (optionsClosed) return;
                // For example, a feed version of 0.9.0 against a normalized running version of
                // 0.8.1 counts as newer, and the state shows "Versão 0.9.0".
                if (release.Version > ReleaseFeed.Normalize(Assembly.GetExecutingAssembly().GetName().Version))
                {
                    availableRelease = release;
                    SetText("UpdateState", "Versão " + release.Version.ToString(3) + " disponível.");
                    SetText("UpdateNotes", release.Notes);
                    Control<Button>("DownloadUpdateButton").Visibility = Visibility.Visible;
                    Control<Button>("NavAbout").Content = "Nova versão disponível  ↗";
                }
                else SetText("UpdateState", "Você está com a versão mais recente deste canal.");
            }
            catch { if (!optionsClosed) SetText("UpdateState", "Não foi possível verificar agora. Confira a conexão e tente novamente. Você pode continuar usando o DORRIREX."); }
            finally
            {
                // In finally so an exception or early return never leaves checks blocked.
                checkingUpdate = false;
                if (!optionsClosed) Control<Button>("CheckUpdateButton").IsEnabled = true;
            }
        }
        private async void LaunchGames()
        {
            await StartGames();
        }
        private async void OpenGameOn()
        {
            Navigate("GameOn");
            ShowLibrary();
            await FindGameLibrary();
        }
        private async void FindGames()
        {
            await FindGameLibrary();
        }
        private async void AddManualGame()
        {
            var file = PickGameFile();
            if (file == null) return;
            try
            {
                var game = LibraryGame.Manual(file);
                // Taking the id out of Hidden lets a game the user hid earlier show again when it
                // is added by hand.
                gameLibrary.Hidden.Remove(game.Id);
                gameLibrary.Merge(new[] { game });
                SaveGameLibrary();
                RenderGameLibrary();
                await TickGameOn();
            }
            catch (Exception e) { SetText("GameLibraryHint", e.Message); }
        }
        private async void RefreshGameOn()
        {
            await TickGameOn();
        }
        private async void ToggleGameOn()
        {
            // Returns while syncingGameOn is set, so a checkbox change made during that sync is
            // not saved.
            if (syncingGameOn) return;
            var previous = gameLibrary.Enabled;
            // IsChecked is nullable, so an indeterminate (null) state counts as off.
            gameLibrary.Enabled = Control<CheckBox>("GameOnEnabled").IsChecked == true;
            // If saving fails, the in-memory flag is restored and SyncGameOn sets the checkbox
            // back to match.
            if (!SaveGameLibrary()) { gameLibrary.Enabled = previous; SyncGameOn(); return; }
            UpdatePowerButtons();
            await TickGameOn();
        }
        private async void GameOnTimerTick()
        {
            // Skips this tick while gameOnGate has no free count or the feature is stopping, so
            // timer ticks do not pile up.
            if (gameOnGate.CurrentCount == 0 || gameOnStopping) return;
            await TickGameOn();
        }
        private async void StartGameOn()
        {
            if (renderingUi) return;
            // One tick runs at once so the state applies without waiting a full timer interval.
            gameOnTimer.Start();
            await TickGameOn();
        }
        private async Task FindGameLibrary()
        {
            if (discoveringGames) return;
            discoveringGames = true;
            Control<Button>("FindGamesButton").IsEnabled = false;
            SetText("GameLibraryHint", "Consultando as bibliotecas locais da Steam e Epic…");
            try
            {
                // Discovery runs on the thread pool and is copied into a List, so the whole
                // enumeration happens off the UI thread and Count is known.
                var found = await Task.Run(() => new List<LibraryGame>(DiscoverGames()));
                if (optionsClosed) return;
                gameLibrary.Merge(found);
                // The hint changes only when the save succeeds; rendering and the tick still run.
                if (SaveGameLibrary())
                    SetText("GameLibraryHint", found.Count == 0 ? "Nenhum jogo instalado foi encontrado nessas lojas. Use Adicionar .exe para cadastrar outro jogo." : found.Count + " instalações encontradas na Steam/Epic. Desmarque as que não deseja otimizar.");
                RenderGameLibrary();
                await TickGameOn();
            }
            catch { SetText("GameLibraryHint", "Não foi possível consultar uma biblioteca. Você pode adicionar o .exe do jogo."); }
            finally
            {
                discoveringGames = false;
                Control<Button>("FindGamesButton").IsEnabled = true;
            }
        }
    }
}
