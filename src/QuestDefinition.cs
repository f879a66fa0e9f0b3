/*
 * Defines the kinds of quest and the statuses a quest can hold.
 */
namespace DvergrRedux {
    internal enum QuestKind {
        Kill,
        Mine,
        Supply,
    }

    internal enum QuestStatus {
        /// <summary>
        /// At -1, Undefined leaves Available as 0, the enum's default value.
        /// </summary>
        Undefined = -1,
        Available,
        Active,
        ReadyToTurnIn,
        Completed,
    }
}
