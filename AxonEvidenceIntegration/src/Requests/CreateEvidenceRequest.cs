/*
 * Builds the nested payload that describes one evidence record from an EvidenceInfo and an
 * ingestion key. The constructor copies the title, description, recording time, owner id and
 * external id into metadata, and null strings become empty strings. The category list is fixed to
 * a single "Interview" entry, and the modifier timestamp is taken from the local clock. Notes
 * become one text note only when they are non-empty. The nested internal classes only give the
 * payload its shape.
 */
using System;
using System.Collections.Generic;

namespace AxonEvidenceIntegration.Requests
{
    class CreateEvidenceRequest
    {
        /// <summary>
        /// evidenceInfo is dereferenced without a check, so it must not be null. The ingestion key
        /// is stored exactly as given.
        /// </summary>
        public CreateEvidenceRequest(string ingestionKey, EvidenceInfo evidenceInfo)
        {
            this.ingestion = new IngestionInfo
            {
                uniqueKey = ingestionKey
            };
               
            this.metadata = new MetadataInfo
            {
                title = evidenceInfo.Title ?? string.Empty,
                description = evidenceInfo.Description ?? string.Empty,
                recordedOn = evidenceInfo.RecordedOn,
                categories = new List<CategoryInfo> { new CategoryInfo("Interview") },
                relationships = new RelationshipsInfo
                {
                    actor = new OwnerActorInfo
                    {
                        owner = new OwnerInfo
                        {
                            user = new UserInfo
                            {
                                id = evidenceInfo.OwnerId ?? string.Empty
                            }
                        }
                    },
                    modifiedBy = new ModifiedByInfo
                    {
                        timestamp = DateTime.Now,
                        actor = new ModifiedByActorInfo
                        {
                            user = new UserInfo
                            {
                                id = evidenceInfo.OwnerId ?? string.Empty
                            }
                        }
                    }
                }
            };

            // A null or empty Notes value adds nothing, so notes stays an empty list rather than
            // holding a blank entry.
            if (!string.IsNullOrEmpty(evidenceInfo.Notes))
            {
                this.notes.Add(new TextNoteInfo(evidenceInfo.Notes));
            }

            // externalId already exists from MetadataInfo's property initializer, so only its
            // value is set here. A null ExternalId becomes an empty string.
            this.metadata.externalId.value = evidenceInfo.ExternalId ?? string.Empty;
        }

        public List<TextNoteInfo> notes { get; set; } = new List<TextNoteInfo>();
        /// <summary>
        /// ingestion and metadata have no initializers, so only the constructor fills them.
        /// </summary>
        public IngestionInfo ingestion { get; set; }
        public MetadataInfo metadata { get; set; }

        internal class TextNoteInfo
        {
            public TextNoteInfo(string noteText)
            {
                this.textNote.note = noteText ?? string.Empty;
            }

            public TextNoteDetail textNote { get; set; } = new TextNoteDetail();
        }

        internal class TextNoteDetail
        {
            public string note { get; set; }
        }

        internal class ExternalIdInfo
        {
            public string value { get; set; } = string.Empty;
        }

        internal class CategoryInfo
        {
            public CategoryInfo(string name) => this.name = name ?? string.Empty;
            public string name { get; set; }
        }

        internal class MetadataInfo
        {
            public string title { get; set; }
            public string description { get; set; }
            public DateTime? recordedOn { get; set; }
            public ExternalIdInfo externalId { get; set; } = new ExternalIdInfo();
            public List<CategoryInfo> categories { get; set; }
            public RelationshipsInfo relationships { get; set; }
        }

        internal class RelationshipsInfo
        {
            public OwnerActorInfo actor { get; set; }
            public ModifiedByInfo modifiedBy { get; set; }
        }

        internal class OwnerActorInfo
        {
            public OwnerInfo owner { get; set; }
        }

        internal class OwnerInfo
        {
            public UserInfo user { get; set; }
        }

        internal class ModifiedByInfo
        {
            public DateTime timestamp { get; set; }
            public ModifiedByActorInfo actor { get; set; }
        }

        internal class ModifiedByActorInfo
        {
            public UserInfo user { get; set; }
        }

        internal class UserInfo
        {
            public string id { get; set; }
        }
    }
}
