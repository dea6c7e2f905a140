/*
 * Converts deserialized xAPI DTOs into the program's own data classes, with one static method per
 * DTO kind and no shared state. DecodeStatementDto is the entry point and hands each nested part
 * to the matching decoder. DecodeObjectDto picks a decoder from the object's runtime type and can
 * call back into DecodeStatementDto for a substatement. Nested parts, lists and dictionaries are
 * decoded or copied only when they are non-null, so anything absent keeps its default on the
 * result. Bytes embedded in a multipart body reach attachments through a dictionary keyed by SHA-2
 * hash. Malformed dates, malformed durations and unknown object subtypes all throw, which aborts
 * the whole decode.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree;
using System.Xml;
using System.Globalization;

namespace ModestTree.Xapi.Encoding
{
    /// <summary>
    /// Take XAPI objects decoded from JSON and convert them to our version
    /// </summary>
    public class XapiDataDecoder
    {
        // If provided, embeddedAttachments is a dictionary of fileUrl to binary data
        // based on the multipart encoding
        public static StatementData DecodeStatementDto(
            StatementDto xapiStatement,
            Dictionary<string, byte[]> embeddedAttachments = null)
        {
            // Fields are copied one by one; nested DTOs are decoded only when present, so missing
            // parts stay at their defaults.
            var statement = new StatementData();

            // Scalar fields are assigned directly, so a null in the DTO stays null in the result.
            statement.ObjectType = xapiStatement.ObjectType;
            statement.Id = xapiStatement.Id;
            if (xapiStatement.Actor != null)
            {
                // Besides copying the fields, DecodeActorDto works out ActorType and IfiType, so
                // the statement's actor arrives fully classified.
                statement.ActorData = DecodeActorDto(xapiStatement.Actor);
            }
            if (xapiStatement.Verb != null)
            {
                statement.VerbData = DecodeVerbDto(xapiStatement.Verb);
            }
            if (xapiStatement.Object != null)
            {
                // DecodeObjectDto chooses the decoder by runtime type, so ObjectData may hold an
                // activity, actor, substatement or statement reference; an unsupported subtype
                // throws here and no statement is returned.
                statement.ObjectData = DecodeObjectDto(xapiStatement.Object);
            }
            if (xapiStatement.Result != null)
            {
                statement.ResultData = DecodeResultDto(xapiStatement.Result);
            }
            if (xapiStatement.Context != null)
            {
                statement.ContextData = DecodeContextDto(xapiStatement.Context);
            }
            if (xapiStatement.Timestamp != null)
            {
                // A timestamp carrying an offset is converted to UTC; a malformed string throws
                // FormatException.
                statement.Timestamp = DateTimeOffset.Parse(
                    xapiStatement.Timestamp,
                    null,
                    DateTimeStyles.RoundtripKind)
                    .UtcDateTime;
            }
            if (xapiStatement.Stored != null)
            {
                // Stored is parsed the same way as Timestamp, so a value of 12:00 with offset
                // +02:00 is stored as 10:00 UTC.
                statement.Stored = DateTimeOffset.Parse(
                    xapiStatement.Stored,
                    null,
                    DateTimeStyles.RoundtripKind)
                    .UtcDateTime;
            }
            if (xapiStatement.Authority != null)
            {
                // Authority goes through the same actor decoder, so it can come out as a group
                // with members.
                statement.AuthorityData = DecodeActorDto(xapiStatement.Authority);
            }
            statement.Version = xapiStatement.Version;
            if (xapiStatement.Attachments != null)
            {
                // Each attachment looks up its own embedded data; nested substatements decoded
                // through DecodeObjectDto get no embedded data.
                statement.AttachmentsData = xapiStatement.Attachments
                    .Select((dto) => DecodeAttachmentDto(
                        dto, embeddedAttachments)).ToList();
            }
            return statement;
        }

        /// <summary>
        /// Group members are decoded recursively with the same rules.
        /// </summary>
        public static ActorData DecodeActorDto(ActorDto xapiActor)
        {
            // Every identifier field is copied below, even though IfiType records only one of
            // them.
            var actor = new ActorData();

            actor.ObjectType = xapiActor.ObjectType;
            actor.Name = xapiActor.Name;
            if (xapiActor.GroupMembers != null)
            {
                // Each member is decoded by this same method, so groups nested inside groups are
                // handled at any depth.
                actor.GroupMembers = xapiActor.GroupMembers.Select(DecodeActorDto).ToList();
            }
            // The DTO's mailbox fields map onto the Email and EmailSha1 properties.
            actor.Email = xapiActor.Mailbox;
            actor.EmailSha1 = xapiActor.MailboxSha1;
            actor.OpenId = xapiActor.OpenId;
            if (xapiActor.Account != null)
            {
                actor.Account = DecodeActorAccountDto(xapiActor.Account);
            }

            // Anything other than "Group", including a null type, is treated as an agent.
            switch (xapiActor.ObjectType)
            {
                // C# string switches are ordinal and case-sensitive, so "group" in lower case
                // falls through to Agent.
                case "Group":
                {
                    actor.ActorType = ActorData.ActorTypes.Group;
                    break;
                }
                // The "Agent" label only documents intent, since the default branch gives the same
                // result.
                case "Agent":
                default:
                {
                    actor.ActorType = ActorData.ActorTypes.Agent;
                    break;
                }
            }

            // When several identifiers are set, precedence is account, then mailbox, then mailbox
            // hash, then OpenId.
            if (xapiActor.Account != null)
            {
                actor.IfiType = ActorData.IfiTypes.Account;
            }
            else if (xapiActor.Mailbox != null)
            {
                // For example, an actor that has both a mailbox and an OpenId is classified as
                // Email.
                actor.IfiType = ActorData.IfiTypes.Email;
            }
            else if (xapiActor.MailboxSha1 != null)
            {
                actor.IfiType = ActorData.IfiTypes.EmailSha1;
            }
            else if (xapiActor.OpenId != null)
            {
                actor.IfiType = ActorData.IfiTypes.OpenId;
            }
            else
            {
                // An actor with no identifier still decodes, but with IfiType None.
                Log.Warn("Unable to determine IfiType of Actor on deserialization, assigning Ifi.Type None");
                actor.IfiType = ActorData.IfiTypes.None;
            }

            return actor;
        }

        public static VerbData DecodeVerbDto(VerbDto xapiVerb)
        {
            var verb = new VerbData();

            verb.Id = xapiVerb.Id;
            if (xapiVerb.LocalDisplay != null)
            {
                // Copying into a new dictionary means later edits to the DTO's map do not reach
                // the decoded verb.
                verb.LanguageDisplayNamePairs = new Dictionary<string, string>(xapiVerb.LocalDisplay);
            }
            return verb;
        }

        /// <summary>
        /// Dispatches on the runtime type set by ObjectDtoConverter; any other subtype throws.
        /// </summary>
        public static ObjectData DecodeObjectDto(ObjectDto xapiObject)
        {
            // Each branch tests with is and then casts with as, so the cast cannot give null
            // because the test has just passed.
            if (xapiObject is ActivityDto)
            {
                return DecodeActivityDto(xapiObject as ActivityDto);
            }
            else if (xapiObject is ActorDto)
            {
                return DecodeActorDto(xapiObject as ActorDto);
            }
            else if (xapiObject is StatementDto)
            {
                // A nested statement decodes without embedded attachment data.
                return DecodeStatementDto(xapiObject as StatementDto);
            }
            else if (xapiObject is StatementRefDto)
            {
                return DecodeStatementRefDto(xapiObject as StatementRefDto);
            }

            // The message shows the CLR type name of the DTO, not its xAPI objectType string.
            throw new NotImplementedException(
                string.Format("ObjectType '{0}' not supported in decoder",
                    xapiObject.GetType()));
        }

        /// <summary>
        /// The return value is typed as ActivityData but can be an InteractionActivityData, so
        /// callers must check the runtime type to reach the interaction fields.
        /// </summary>
        public static ActivityData DecodeActivityDto(ActivityDto xapiActivity)
        {
            // An activity is an interaction only when it has a definition with an interaction
            // type; only then is the interaction subclass created.
            var isInteractionActivity = xapiActivity.Definition != null &&
                    xapiActivity.Definition.InteractionType != null;

            ActivityData activity;

            if (isInteractionActivity)
            {
                activity = new InteractionActivityData();
            }
            else
            {
                activity = new ActivityData();
            }

            // ObjectType and Id are set whether or not there is a definition.
            activity.ObjectType = xapiActivity.ObjectType;
            activity.Id = xapiActivity.Id;

            // Without a definition, the name, description, type, moreInfo and extensions all keep
            // their defaults.
            if (xapiActivity.Definition != null)
            {
                if (xapiActivity.Definition.NamePairs != null)
                {
                    activity.LanguageDisplayNamePairs
                        = new Dictionary<string, string>(xapiActivity.Definition.NamePairs);
                }
                if (xapiActivity.Definition.DescriptionPairs != null)
                {
                    activity.LanguageDescriptionPairs
                        = new Dictionary<string, string>(xapiActivity.Definition.DescriptionPairs);
                }
                activity.ActivityType = xapiActivity.Definition.ActivityType;
                activity.MoreInfo = xapiActivity.Definition.MoreInfo;
                if (xapiActivity.Definition.Extensions != null)
                {
                    // The copy is shallow: the dictionary is new, but the extension value objects
                    // are still shared with the DTO.
                    activity.Extensions = new Dictionary<string, object>(
                        xapiActivity.Definition.Extensions);
                }
            }

            // The cast always succeeds because the interaction subclass was created under the same
            // condition.
            if (isInteractionActivity)
            {
                var interactionData = activity as InteractionActivityData;

                // The condition ensures the definition exists and that InteractionType is non-null
                // here.
                interactionData.InteractionType = xapiActivity.Definition.InteractionType;
                if (xapiActivity.Definition.Choices != null)
                {
                    // Each component list is decoded on its own and stays null when absent;
                    // nothing checks which lists suit the given interaction type.
                    interactionData.Choices = xapiActivity.Definition.Choices
                        .Select(DecodeInteractionComponentDto).ToList();
                }
                if (xapiActivity.Definition.Scale != null)
                {
                    interactionData.Scale = xapiActivity.Definition.Scale
                        .Select(DecodeInteractionComponentDto).ToList();
                }
                if (xapiActivity.Definition.Source != null)
                {
                    interactionData.Source = xapiActivity.Definition.Source
                        .Select(DecodeInteractionComponentDto).ToList();
                }
                if (xapiActivity.Definition.Target != null)
                {
                    interactionData.Target = xapiActivity.Definition.Target
                        .Select(DecodeInteractionComponentDto).ToList();
                }
                if (xapiActivity.Definition.Steps != null)
                {
                    interactionData.Steps = xapiActivity.Definition.Steps
                        .Select(DecodeInteractionComponentDto).ToList();
                }
            }

            return activity;
        }

        public static ResultData DecodeResultDto(ResultDto xapiResult)
        {
            var result = new ResultData();

            if (xapiResult.Score != null)
            {
                // The score becomes a new ScoreData field by field, with no check that raw falls
                // between min and max.
                result.Score = new ResultData.ScoreData
                {
                    Scaled = xapiResult.Score.Scaled,
                    Raw = xapiResult.Score.Raw,
                    Min = xapiResult.Score.Min,
                    Max = xapiResult.Score.Max
                };
            }
            // Success, Completion and Response pass through unchanged, including nulls.
            result.Success = xapiResult.Success;
            result.Completion = xapiResult.Completion;
            result.Response = xapiResult.Response;
            if (xapiResult.DurationString != null)
            {
                // The duration is an ISO 8601 string such as "PT1M30S", which gives 90 seconds; an
                // invalid string throws FormatException.
                result.Duration = XmlConvert.ToTimeSpan(xapiResult.DurationString);
            }
            if (xapiResult.Extensions != null)
            {
                result.Extensions = new Dictionary<string, object>(
                    xapiResult.Extensions);
            }
            return result;
        }

        public static ContextData DecodeContextDto(ContextDto xapiContext)
        {
            var context = new ContextData();

            // The registration is copied without validation.
            context.Registration = xapiContext.Registration;
            if (xapiContext.Instructor != null)
            {
                context.Instructor = DecodeActorDto(xapiContext.Instructor);
            }
            if (xapiContext.Team != null)
            {
                // Team uses the actor decoder, so its ActorType comes from its own objectType
                // string.
                context.Team = DecodeActorDto(xapiContext.Team);
            }
            // Each context activity list is decoded only when present and stays null otherwise.
            if (xapiContext.ContextActivities != null)
            {
                if (xapiContext.ContextActivities.Parents != null)
                {
                    // Context activities use DecodeActivityDto, so one with an interaction type
                    // becomes an InteractionActivityData as well.
                    context.ParentActivities = xapiContext.ContextActivities.Parents
                        .Select(DecodeActivityDto).ToList();
                }
                if (xapiContext.ContextActivities.Groupings != null)
                {
                    context.GroupingActivities = xapiContext.ContextActivities.Groupings
                        .Select(DecodeActivityDto).ToList();
                }
                if (xapiContext.ContextActivities.Categories != null)
                {
                    context.CategoryActivities = xapiContext.ContextActivities.Categories
                        .Select(DecodeActivityDto).ToList();
                }
                if (xapiContext.ContextActivities.Other != null)
                {
                    context.OtherActivities = xapiContext.ContextActivities.Other
                        .Select(DecodeActivityDto).ToList();
                }
            }
            context.Revision = xapiContext.Revision;
            context.Platform = xapiContext.Platform;
            context.Language = xapiContext.Language;
            if (xapiContext.Statement != null)
            {
                // A context statement reference carries only ObjectType and Id.
                context.Statement = DecodeStatementRefDto(xapiContext.Statement);
            }
            if (xapiContext.Extensions != null)
            {
                context.Extensions = new Dictionary<string, object>(
                    xapiContext.Extensions);
            }
            return context;
        }

        // This is not part of xAPI and represents
        // -Attachments stored as dtos on the statement
        // -Attachments embedded in multipart/mixed as binary data
        public static AttachmentData DecodeAttachmentDto(
            AttachmentDto xapiAttachment,
            Dictionary<string, byte[]> embeddedAttachments)
        {
            // The descriptive fields are copied first; Data is filled only in the embedded case
            // below.
            var attachment = new AttachmentData();

            attachment.UsageType = xapiAttachment.UsageType;
            if (xapiAttachment.LocalDisplay != null)
            {
                attachment.LanguageDisplayNamePairs = new Dictionary<string, string>(
                    xapiAttachment.LocalDisplay);
            }
            if (xapiAttachment.LocalDescription != null)
            {
                attachment.LanguageDescriptionPairs = new Dictionary<string, string>(
                    xapiAttachment.LocalDescription);
            }
            attachment.ContentType = xapiAttachment.ContentType;
            // Length stays at its default when it is absent.
            if (xapiAttachment.Length.HasValue)
            {
                attachment.Length = xapiAttachment.Length.Value;
            }
            attachment.Sha2 = xapiAttachment.Sha2;
            // A non-null FileUrl means the bytes must be fetched separately, and Data is then left
            // unset even when the dictionary holds the same hash.
            attachment.FileUrl = xapiAttachment.FileUrl;

            // If file url is null, then the data for this attachment was encoded
            // in the body of the document.  In such cases, find the data in the dictionary
            // of embedded attachments so that we can avoid doing another HTTP request
            if (xapiAttachment.FileUrl == null && embeddedAttachments != null
                && embeddedAttachments.ContainsKey(xapiAttachment.Sha2))
            {
                // For example, when FileUrl is null and Sha2 matches a key from the multipart
                // body, those bytes become Data; when no key matches, Data keeps its default.
                attachment.Data = embeddedAttachments[xapiAttachment.Sha2];
            }

            return attachment;
        }

        public static StatementRefData DecodeStatementRefDto(StatementRefDto xapiStatementRef)
        {
            // A statement reference needs only its type and id, so nothing else is read from the
            // DTO.
            var statementRef = new StatementRefData();

            statementRef.ObjectType = xapiStatementRef.ObjectType;
            statementRef.Id = xapiStatementRef.Id;

            return statementRef;
        }

        public static ActorData.ActorAccountData DecodeActorAccountDto(
            ActorAccountDto xapiActorAccount)
        {
            // Actors and persons share this decoder, so accounts decode the same way in both
            // places.
            return new ActorData.ActorAccountData
            {
                HomePage = xapiActorAccount.HomePage,
                Name = xapiActorAccount.Name
            };
        }

        public static InteractionComponentData DecodeInteractionComponentDto(
            InteractionComponentDto xapiInteraction)
        {
            // Only Id and the description map are carried over into the component.
            var interactionComponent = new InteractionComponentData();

            interactionComponent.Id = xapiInteraction.Id;
            if (xapiInteraction.DescriptionPairs != null)
            {
                interactionComponent.LanguageDescriptionPairs = new Dictionary<string, string>(
                    xapiInteraction.DescriptionPairs);
            }

            return interactionComponent;
        }

        public static PersonData DecodePersonDto(
            PersonDto xapiPerson)
        {
            var person = new PersonData();

            person.ObjectType = xapiPerson.ObjectType;
            if (xapiPerson.Names != null)
            {
                // Lists and dictionaries are copied so the decoded data never shares collections
                // with the DTO.
                person.Names = new List<string>(xapiPerson.Names);
            }
            if (xapiPerson.Mailboxes != null)
            {
                // The DTO's mailbox lists map onto the Emails and EmailSha1s properties.
                person.Emails = new List<string>(xapiPerson.Mailboxes);
            }
            if (xapiPerson.MailboxSha1s != null)
            {
                person.EmailSha1s = new List<string>(xapiPerson.MailboxSha1s);
            }
            if (xapiPerson.OpenIds != null)
            {
                person.OpenIds = new List<string>(xapiPerson.OpenIds);
            }
            if (xapiPerson.Accounts != null)
            {
                // Each account is decoded separately into a new list, so the person never shares
                // account objects with the DTO.
                person.Accounts = xapiPerson.Accounts
                    .Select(DecodeActorAccountDto).ToList();
            }

            return person;
        }

        public static AboutData DecodeAboutDto(
            AboutDto xapiAbout)
        {
            // Versions map onto SupportedVersions; when either collection is absent, that property
            // keeps its default.
            var about = new AboutData();

            if (xapiAbout.Versions != null)
            {
                about.SupportedVersions = new List<string>(xapiAbout.Versions);
            }
            if (xapiAbout.Extensions != null)
            {
                about.Extensions = new Dictionary<string, object>(xapiAbout.Extensions);
            }

            return about;
        }
    }
}
