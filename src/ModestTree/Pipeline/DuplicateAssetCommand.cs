/*
 * Duplicates one asset under a name the user chooses. The base class handles the prompt, the name
 * checks and the refresh, while this class supplies the dialog texts and copies the old content to
 * the new location.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using ModestTree;
using Debug = UnityEngine.Debug;

namespace ModestTree.Pipeline
{
	public class DuplicateAssetCommand : AssetNameChangeCommand
	{
		protected override string PromptTitle
		{
			get { return "Duplicate Asset"; }
        }

        protected override string PromptMessage
        {
            get { return "Enter new name for duplicated asset"; }
		}

		protected override string InputLabelText
		{
			get { return "Name"; }
		}

        protected override string ErrorTitle
        {
			get { return "Duplicate Asset Error"; }
		}

		protected override string ConfirmationText
		{
			get { return "Duplicate"; }
        }

        /// <summary>
        /// The asset is copied, not moved, so the source stays in place; newContent has already
        /// been opened for create or wrapped by the base class.
        /// </summary>
        protected override async Task ChangeAsset(PipelineLog log, CancellationToken cancel, ContentProvider oldContent, ContentProvider newContent)
        {
            await ContentUtil.Copy(log, cancel, oldContent, newContent, true);
        }
    }
}
