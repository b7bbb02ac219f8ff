/*
 * Event-sequence step that, when run, hands one conversation line and its first flag to the game
 * state's overlay.
 */
using CreationEngine;
using CreationEngine.Events;
using Mogre;

namespace TreeSuitEngine
{
    public class EventConversation : EventBase
    {
        GameStateTreeSuitEngine gameState;
        string text;
        bool first;

        public EventConversation(EngineGameState gameState, string text, bool first)
        {
            // Throws InvalidCastException unless the state is a GameStateTreeSuitEngine.
            this.gameState = (GameStateTreeSuitEngine)gameState;
            this.text = text;
            this.first = first;
        }

        public override void Go(string param)
        {
            gameState.SetConversationText(text, first);
        }

    }
}
