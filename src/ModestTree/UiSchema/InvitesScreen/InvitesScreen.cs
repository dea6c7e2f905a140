/*
 * Provides name constants for the InvitesScreen schema: InviteRow for a row and InvitesScreen for
 * the screen root. Both are keyed InvitesScreen@<GlobalId>, and every other value repeats its
 * identifier.
 */
namespace ModestTree.UiSchema.InvitesScreen
{
	public static class InviteRow
	{
		public const string GlobalId = @"InviteRow";
		public const string UiKey = @"InvitesScreen@InviteRow";
		/// <summary>
		/// Four color names come first (single project, multiple projects, unused project,
		/// secondary text), then txt_label and three sub-label names.
		/// </summary>
		public const string SingleProjectColor = @"SingleProjectColor";
		public const string MultipleProjectsColor = @"MultipleProjectsColor";
		public const string UnusedProjectColor = @"UnusedProjectColor";
		public const string SecondaryTextColor = @"SecondaryTextColor";
		public const string txt_label = @"txt_label";
		public const string LeftBottomSubLabel = @"LeftBottomSubLabel";
		public const string RightBottomSubLabel = @"RightBottomSubLabel";
		public const string RightTopSubLabel = @"RightTopSubLabel";
	}

	public static class InvitesScreen
	{
		public const string GlobalId = @"InvitesScreen";
		public const string UiKey = @"InvitesScreen@InvitesScreen";
		/// <summary>
		/// Invited rooms and hosted rooms each get four names: a panel, a No...Text name, a list
		/// and a button.
		/// </summary>
		public const string InvitedRoomsPanel = @"InvitedRoomsPanel";
		public const string NoInvitesText = @"NoInvitesText";
		public const string InvitedRoomsList = @"InvitedRoomsList";
		public const string ClearAllInvitesButton = @"ClearAllInvitesButton";
		public const string HostedRoomsPanel = @"HostedRoomsPanel";
		public const string NoHostedRoomsText = @"NoHostedRoomsText";
		public const string HostedRoomsList = @"HostedRoomsList";
		public const string CloseAllRoomsButton = @"CloseAllRoomsButton";
	}
}
