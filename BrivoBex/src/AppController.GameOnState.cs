using System;
using System.Windows.Threading;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        private GameLibrary gameLibrary;
        private GameLibraryStore gameLibraryStore;
        internal Func<GameOnEngine> GameOnFactory;
        internal Func<string> PickGameFile;
        private GameOnEngine gameOnEngine;
        private DispatcherTimer gameOnTimer;
        /// <summary>
        /// gameOnStopping is true only while StopGameOn runs. gameOnStopped is set only after
        /// closing is confirmed.
        /// </summary>
        private bool gameOnStopping, gameOnStopped, syncingGameOn, syncingLibrary, discoveringGames;
        /// <summary>
        /// This is the running count from the previous pass, used to log each session's start and
        /// end.
        /// </summary>
        private int lastGameOnCount;
        private string detailGameId;
        private LibraryJournal libraryJournal;

        // The hidden id keeps a later search from bringing the game back.
        private void RememberRemovedLibraryGame(LibraryGame game) { gameLibrary.Hidden.Add(game.Id); }
    }
}
