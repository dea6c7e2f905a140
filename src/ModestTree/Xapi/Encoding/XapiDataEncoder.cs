/*
 * Maps the internal xAPI statement model onto DTO objects, with EncodeStatementData as the entry
 * point that hands each part (actor, verb, object, result, context, authority, attachments) to its
 * own Encode method. Each method builds a fresh DTO, copies simple values across and recurses into
 * nested parts, so a statement whose object is itself a statement goes through the same path.
 * Optional parts are encoded only when the source has them; absent ones are left unassigned on the
 * DTO. Dictionaries and lists are placed in new collections rather than shared with the source.
 * The methods keep no state, so they can be called in any order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree;
using System.Text;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System.Xml;

namespace ModestTree.Xapi.Encoding
{
    // Performs the necessary mapping required to convert Xapi data as represented internally
    // to it's JSON representation as defined by the xApi standard
    public class XapiDataEncoder
    {
        /// <summary>
        /// Entry point for a whole statement. ObjectType and Id are copied even when null, while
        /// every other part is encoded only when the source has it. A nested statement reached
        /// through EncodeObjectData comes back here, so the same rules apply at each level.
        /// </summary>
        public static StatementDto EncodeStatementData(StatementData statementData)
        {
            StatementDto dto = new StatementDto();

            dto.ObjectType = statementData.ObjectType;
            dto.Id = statementData.Id;

            if (statementData.ActorData != null)
            {
                dto.Actor = EncodeActorData(statementData.ActorData);
            }

            if (statementData.VerbData != null)
            {
                dto.Verb = EncodeVerbData(statementData.VerbData);
            }

            if (statementData.ObjectData != null)
            {
                dto.Object = EncodeObjectData(statementData.ObjectData);
            }

            if (statementData.ResultData != null)
            {
                dto.Result = EncodeResultData(statementData.ResultData);
            }

            if (statementData.ContextData != null)
            {
                dto.Context = EncodeContextData(statementData.ContextData);
            }

            // ToIsoString turns the timestamp into text when it is set; an unset value leaves the
            // DTO field unassigned.
            if (statementData.Timestamp.HasValue)
            {
                dto.Timestamp = statementData.Timestamp.Value.ToIsoString();
            }

            // Stored and Version are still encoded when present. The logged warning notes that
            // these values normally come from the LRS.
            if (statementData.Stored.HasValue)
            {
                dto.Stored = statementData.Stored.Value.ToIsoString();

                Log.Warn("xAPI \"stored\" timestamp values are created by the LRS, value '" + dto.Stored + "' was encountered during encoding process, was this intended?");
            }

            if (statementData.Version != null)
            {
                dto.Version = statementData.Version;

                Log.Warn("xAPI \"version\" values are set by the LRS, value '" + dto.Version + "' was encountered during encoding process, was this intended?");
            }

            // Authority is an actor, so it reuses EncodeActorData just as the statement's actor
            // does.
            if (statementData.AuthorityData != null)
            {
                dto.Authority = EncodeActorData(statementData.AuthorityData);
            }

            if (statementData.AttachmentsData != null)
            {
                // Each attachment becomes its own DTO in a new list; a null entry would fail
                // inside EncodeAttachmentData when its UsageType is read.
                dto.Attachments = statementData.AttachmentsData.Select(a => EncodeAttachmentData(a)).ToList();
            }

            return dto;
        }

        /// <summary>
        /// Copies an agent or group. The name and the identifying values (mailbox, its SHA1 form,
        /// OpenID, account) are copied as given, null or not, with no check that any one of them is
        /// set. actorData must not be null, since its ObjectType is read first.
        /// </summary>
        public static ActorDto EncodeActorData(ActorData actorData)
        {
            ActorDto dto = new ActorDto();

            dto.ObjectType = actorData.ObjectType;
            dto.Name = actorData.Name;

            // Group members are encoded by recursing into this method, so a member that is itself
            // a group is expanded the same way.
            if (actorData.GroupMembers != null)
            {
                dto.GroupMembers =
                    actorData.GroupMembers.Select(x => EncodeActorData(x)).ToList();
            }

            dto.Mailbox = actorData.Email;
            dto.MailboxSha1 = actorData.EmailSha1;
            dto.OpenId = actorData.OpenId;

            // The account is rebuilt as a new DTO with home page and name only when present.
            if (actorData.Account != null)
            {
                dto.Account = new ActorAccountDto
                {
                    HomePage = actorData.Account.HomePage,
                    Name = actorData.Account.Name
                };
            }

            return dto;
        }

        /// <summary>
        /// Copies the verb id and, when present, its language-to-display-name map.
        /// </summary>
        public static VerbDto EncodeVerbData(VerbData verbData)
        {
            VerbDto dto = new VerbDto();
            dto.Id = verbData.Id;
            if (verbData.LanguageDisplayNamePairs != null)
            {
                // Make a copy because the original is Read-Only
                dto.LocalDisplay = new Dictionary<string, string>(
                    verbData.LanguageDisplayNamePairs);
            }
            return dto;
        }

        /// <summary>
        /// Dispatches on the runtime type of the object and returns the result as the ObjectDto
        /// base type. Interaction activities match the ActivityData test and are handled inside
        /// EncodeActivityData. An untested type raises NotImplementedException naming that type. A
        /// null objectData fails all tests and then throws from GetType, so EncodeStatementData
        /// checks for null before calling.
        /// </summary>
        public static ObjectDto EncodeObjectData(ObjectData objectData)
        {
            if (objectData is ActivityData)
            {
                return EncodeActivityData(objectData as ActivityData);
            }

            if (objectData is ActorData)
            {
                return EncodeActorData(objectData as ActorData);
            }

            if (objectData is StatementData)
            {
                return EncodeStatementData(objectData as StatementData);
            }

            if (objectData is StatementRefData)
            {
                return EncodeStatementRefData(objectData as StatementRefData);
            }

            throw new NotImplementedException(string.Format("ObjectType '{0}' not supported in encoder", objectData.GetType()));
        }

        /// <summary>
        /// Copies id and type, then builds a Definition only if some definition field is set or the
        /// activity is an interaction. Example: an activity with only an Id yields a DTO with
        /// ObjectType and Id and no Definition. An interaction with no other fields still gets a
        /// Definition holding just its InteractionType.
        /// </summary>
        public static ActivityDto EncodeActivityData(ActivityData activityData)
        {
            ActivityDto dto = new ActivityDto();

            dto.ObjectType = activityData.ObjectType;
            dto.Id = activityData.Id;

            if (activityData.LanguageDisplayNamePairs != null
                || activityData.LanguageDescriptionPairs != null
                || activityData.ActivityType != null
                || activityData.MoreInfo != null
                || activityData is InteractionActivityData
                || activityData.Extensions != null)
            {
                dto.Definition = new ActivityMetaDataDto();

                if (activityData.LanguageDisplayNamePairs != null)
                {
                    // Make a copy because the original is Read-Only
                    dto.Definition.NamePairs = new Dictionary<string, string>(
                        activityData.LanguageDisplayNamePairs);
                }

                if (activityData.LanguageDescriptionPairs != null)
                {
                    // Make a copy because the original is Read-Only
                    dto.Definition.DescriptionPairs = new Dictionary<string, string>(
                        activityData.LanguageDescriptionPairs);
                }

                // ActivityType and MoreInfo are copied even when null, since the Definition
                // already exists by this point.
                dto.Definition.ActivityType = activityData.ActivityType;
                dto.Definition.MoreInfo = activityData.MoreInfo;

                // Interaction-only fields: the type is copied as is and the correct response
                // patterns go into a new list. Each component list (choices, scale, source,
                // target, steps) is encoded item by item through EncodeInteractionComponentData.
                if (activityData is InteractionActivityData)
                {
                    var actualActivityData = activityData as InteractionActivityData;

                    dto.Definition.InteractionType = actualActivityData.InteractionType;

                    if (actualActivityData.CorrectResponsePatterns != null)
                    {
                        // Make a copy because the original is Read-Only
                        dto.Definition.CorrectResponsesPattern = new List<string>(
                            actualActivityData.CorrectResponsePatterns);
                    }

                    if (actualActivityData.Choices != null)
                    {
                        dto.Definition.Choices = actualActivityData.Choices.Select(x => EncodeInteractionComponentData(x)).ToList();
                    }

                    if (actualActivityData.Scale != null)
                    {
                        dto.Definition.Scale = actualActivityData.Scale.Select(x => EncodeInteractionComponentData(x)).ToList();
                    }

                    if (actualActivityData.Source != null)
                    {
                        dto.Definition.Source = actualActivityData.Source.Select(x => EncodeInteractionComponentData(x)).ToList();
                    }

                    if (actualActivityData.Target != null)
                    {
                        dto.Definition.Target = actualActivityData.Target.Select(x => EncodeInteractionComponentData(x)).ToList();
                    }

                    if (actualActivityData.Steps != null)
                    {
                        dto.Definition.Steps = actualActivityData.Steps.Select(x => EncodeInteractionComponentData(x)).ToList();
                    }
                }

                if (activityData.Extensions != null)
                {
                    // Make a copy because the original is Read-Only
                    dto.Definition.Extensions = new Dictionary<String, Object>(
                        activityData.Extensions);
                }
            }

            return dto;
        }

        /// <summary>
        /// A statement reference carries only its object type and id; this encoder serves both a
        /// statement's object and a context's statement link.
        /// </summary>
        public static StatementRefDto EncodeStatementRefData(StatementRefData statementRefData)
        {
            return new StatementRefDto()
            {
                ObjectType = statementRefData.ObjectType,
                Id = statementRefData.Id,
            };
        }

        /// <summary>
        /// Score is rebuilt field by field when present; success, completion and response are
        /// copied even when null.
        /// </summary>
        public static ResultDto EncodeResultData(ResultData resultData)
        {
            ResultDto dto = new ResultDto();

            if (resultData.Score != null)
            {
                dto.Score = new ScoreDto()
                {
                    Scaled = resultData.Score.Scaled,
                    Raw = resultData.Score.Raw,
                    Min = resultData.Score.Min,
                    Max = resultData.Score.Max,
                };
            }

            dto.Success = resultData.Success;
            dto.Completion = resultData.Completion;
            dto.Response = resultData.Response;

            // XmlConvert writes the TimeSpan as an ISO 8601 duration, e.g. 90 seconds becomes
            // "PT1M30S"; without a duration nothing is written.
            if (resultData.Duration.HasValue)
            {
                dto.DurationString = XmlConvert.ToString(resultData.Duration.Value);
            }

            if (resultData.Extensions != null)
            {
                // Make a copy because the original is Read-Only
                dto.Extensions = new Dictionary<String, Object>(
                    resultData.Extensions);
            }

            return dto;
        }

        /// <summary>
        /// Encodes context. Instructor and team reuse EncodeActorData, and the statement link
        /// reuses EncodeStatementRefData.
        /// </summary>
        public static ContextDto EncodeContextData(ContextData contextData)
        {
            ContextDto dto = new ContextDto();

            dto.Registration = contextData.Registration;

            if (contextData.Instructor != null)
            {
                dto.Instructor = EncodeActorData(contextData.Instructor);
            }

            if (contextData.Team != null)
            {
                dto.Team = EncodeActorData(contextData.Team);
            }

            // The ContextActivities container is created only if at least one of the four lists is
            // present. Each present list is encoded activity by activity with EncodeActivityData,
            // and absent lists stay unassigned inside it. Example: a source with only a parent
            // list of two activities gives a container whose Parents holds two DTOs and nothing
            // else.
            if (contextData.ParentActivities != null
                || contextData.GroupingActivities != null
                || contextData.CategoryActivities != null
                || contextData.OtherActivities != null)
            {
                dto.ContextActivities = new ContextActivitiesDto();

                if (contextData.ParentActivities != null)
                {
                    dto.ContextActivities.Parents = contextData.ParentActivities.Select(x => EncodeActivityData(x)).ToList();
                }

                if (contextData.GroupingActivities != null)
                {
                    dto.ContextActivities.Groupings = contextData.GroupingActivities.Select(x => EncodeActivityData(x)).ToList();
                }

                if (contextData.CategoryActivities != null)
                {
                    dto.ContextActivities.Categories = contextData.CategoryActivities.Select(x => EncodeActivityData(x)).ToList();
                }

                if (contextData.OtherActivities != null)
                {
                    dto.ContextActivities.Other = contextData.OtherActivities.Select(x => EncodeActivityData(x)).ToList();
                }
            }

            // Revision, platform and language are copied as given, including nulls, like
            // Registration above.
            dto.Revision = contextData.Revision;
            dto.Platform = contextData.Platform;
            dto.Language = contextData.Language;

            if (contextData.Statement != null)
            {
                dto.Statement = EncodeStatementRefData(contextData.Statement);
            }

            if (contextData.Extensions != null)
            {
                // Make a copy because the original is Read-Only
                dto.Extensions = new Dictionary<String, Object>(
                    contextData.Extensions);
            }

            return dto;
        }

        /// <summary>
        /// Copies attachment metadata only: usage type, optional name and description maps, content
        /// type, length, Sha2 and file URL, each scalar copied as given.
        /// </summary>
        public static AttachmentDto EncodeAttachmentData(AttachmentData attachmentData)
        {
            AttachmentDto dto = new AttachmentDto();

            dto.UsageType = attachmentData.UsageType;

            if (attachmentData.LanguageDisplayNamePairs != null)
            {
                // Make a copy because the original is Read-Only
                dto.LocalDisplay = new Dictionary<string, string>(
                    attachmentData.LanguageDisplayNamePairs);
            }

            if (attachmentData.LanguageDescriptionPairs != null)
            {
                // Make a copy because the original is Read-Only
                dto.LocalDescription = new Dictionary<string, string>(
                    attachmentData.LanguageDescriptionPairs);
            }

            dto.ContentType = attachmentData.ContentType;
            dto.Length = attachmentData.Length;
            dto.Sha2 = attachmentData.Sha2;
            dto.FileUrl = attachmentData.FileUrl;

            return dto;
        }

        /// <summary>
        /// Encodes one interaction component, as used for choices, scale, source, target and steps:
        /// its id and, when present, its description map.
        /// </summary>
        public static InteractionComponentDto EncodeInteractionComponentData(InteractionComponentData interactionData)
        {
            InteractionComponentDto dto = new InteractionComponentDto();

            dto.Id = interactionData.Id;
            if (interactionData.LanguageDescriptionPairs != null)
            {
                // Create a copy because the original is Read-Only
                dto.DescriptionPairs = new Dictionary<string, string>(
                    interactionData.LanguageDescriptionPairs);
            }

            return dto;
        }
    }
}
