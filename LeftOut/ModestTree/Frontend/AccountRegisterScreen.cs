/*
 * Builds and runs an account registration form on a Zenject-created UI and reports results through
 * public subjects. Construct must run first: it creates the view, wires button, focus and scroll
 * handlers, fills the dropdowns and wraps each widget set in a RegisterField stored in one
 * dictionary by name. Show, the server-driven UpdateOptionalFieldsState, request building and
 * error display all work through that dictionary. On a register click, the enabled fields are read
 * into a register model and input is locked. The portal request is then awaited through the async
 * processor, and the form shows success or per-field errors before being unlocked.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Asyncs;
using UniRx;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Adt;
using ModestTree.Mivibex;
using ModestTree.Mellevo;
using ModestTree.Util.Debugging;
using UnityEngine.UI;

namespace ModestTree.Frontend
{
    /// <summary>
    /// Holds the view, the field registry and the input gate for one registration form; instances
    /// come from Factory, which supplies the parent RectTransform that Construct builds the UI
    /// under.
    /// </summary>
    public class AccountRegisterScreen : DisposableCollectorBase
    {
        private readonly IUiFactory _registerAccountScreenFactory;
        private readonly PortalHelper _portalHelper;
        private readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Fires with the email from the submitted model after the portal reports success, so the
        /// value is whatever the Email field held when Register was clicked.
        /// </summary>
        public readonly Subject<string> SuccessfulRegisterSubject = new Subject<string>();
        /// <summary>
        /// This subject and the two below carry no payload; each fires only on a left click while
        /// input is allowed, and what happens next is up to whoever subscribes.
        /// </summary>
        public readonly Subject ReturnToSignInSubject = new Subject();
        public readonly Subject ShowPrivacyPolicySubject = new Subject();
        public readonly Subject QuitButtonPressedSubject = new Subject();

        /// <summary>
        /// Starts false, so every click handler ignores input until Show or a finished request
        /// calls SetInteractableState(true).
        /// </summary>
        private bool _allowInput;
        private bool _showPassword;
        private bool _showPrivacyPolicy;
        private View _view;
        private UiObjectRegistry _uiRegistry;
        /// <summary>
        /// Keyed by each wrapper's own Field value and filled once in Construct; Show,
        /// UpdateFieldState, request building and error display all read it, and indexing a name
        /// with no entry throws.
        /// </summary>
        private Dictionary<RegisterFieldNames, RegisterField> _registryFields = 
            new Dictionary<RegisterFieldNames, RegisterField>();
        /// <summary>
        /// Email text captured on focus gain and compared on focus loss, so the username is
        /// autofilled only when the email actually changed.
        /// </summary>
        private string _lastEmailValue;

        /// <summary>
        /// Reads and writes the password widget's text directly; RegisterUser uses the setter to
        /// blank the password after a failed attempt.
        /// </summary>
        public string PasswordField
        {
            get
            {
                return _view.PasswordField.text;
            }
            set
            {
                _view.PasswordField.text = value;
            }
        }

        /// <summary>
        /// PopulateDropdowns looks up a label for every enum value, so each IndustryType member
        /// needs an entry here or Construct throws KeyNotFoundException; the Unspecified label acts
        /// as the placeholder prompt.
        /// </summary>
        public Dictionary<IndustryType, string> ReadableIndustryType = new Dictionary<IndustryType, string>()
        {
            {IndustryType.Unspecified,                  "Select an industry"},
            {IndustryType.AerospaceAndDefense,          "Aerospace And Defense"},
            {IndustryType.Energy,                       "Energy"},
            {IndustryType.Automotive,                   "Automotive"},
            {IndustryType.HealthCare,                   "Health Care"},
            {IndustryType.OilAndGas,                    "Oil And Gas"},
            {IndustryType.TrainingAndSimulation,        "Training And Simulation"},
            {IndustryType.ManufacturingOrIndustrial,    "Manufacturing Or Industrial"},
            {IndustryType.Other,                        "Other"},
        };
        /// <summary>
        /// Same rule as above: every Title member must have a label, or building the dropdown
        /// throws.
        /// </summary>
        public Dictionary<Title, string> ReadableTitle = new Dictionary<Title, string>()
        {
            {Title.Unspecified,             "Select a title"},
            {Title.Employee,                "Employee"},
            {Title.ProjectManager,          "Project Manager"},
            {Title.InstructionalDesigner,   "Instructional Designer"},
            {Title.Programmer,              "Programmer"},
            {Title.SubjectMatterExpert,     "Subject Matter Expert"},
            {Title.MultimediaDeveloper,     "Multimedia Developer"},
            {Title.Other,                   "Other"},
        };
        /// <summary>
        /// Labels describe bands between the enum bounds, e.g. Under500 reads "100-499", the range
        /// just above Under100; every member must have an entry.
        /// </summary>
        public Dictionary<CompanySizeRange, string> ReadableCompanySizeRange = new Dictionary<CompanySizeRange, string>()
        {
            {CompanySizeRange.Unspecified,  "Select a company size"},
            {CompanySizeRange.Under100,     "Less than 100"},
            {CompanySizeRange.Under500,     "100-499"},
            {CompanySizeRange.Under1000,    "500-999"},
            {CompanySizeRange.Under5000,    "1000-4999"},
            {CompanySizeRange.Under10000,   "5000-9999"},
            {CompanySizeRange.Over10000,    "10000+"},
        };

        /// <summary>
        /// The setter pushes the new value to the input type and icons through ShowPasswordChanged,
        /// so assign the property rather than the backing field.
        /// </summary>
        private bool ShowPassword
        {
            get
            {
                return _showPassword;
            }
            set
            {
                _showPassword = value;
                ShowPasswordChanged();
            }
        }
        
        public AccountRegisterScreen(
            IUiFactory registerAccountScreenFactory,
            PortalHelper portalHelper,
            AsyncProcessor asyncProcessor)
        {
            _registerAccountScreenFactory = registerAccountScreenFactory;
            _portalHelper = portalHelper;
            _asyncProcessor = asyncProcessor;
        }

        /// <summary>
        /// Zenject calls this after the constructor, with the RectTransform passed to
        /// Factory.Create; it must complete before Show, Hide or any other member that touches
        /// _view.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            // The factory builds the UI under root and returns a registry from which the tagged
            // View members are then resolved.
            _uiRegistry = _registerAccountScreenFactory.Create(root.transform);
            _view = _uiRegistry.CreateView<View>();

            _view.Root.RectTransform.FillToParent();

            // The field starts masked, but the show/hide icons are only synced once Show assigns
            // ShowPassword.
            _view.PasswordField.inputType = MgInputField.InputType.Password;

            // Each handler checks the button and _allowInput itself, so the subscriptions stay
            // live while the form is locked.
            _view.RegisterButton.MouseClickStream.Use().Subscribe(RegisterButtonPressed).AddTo(this);
            _view.ReturnButton.MouseClickStream.Use().Subscribe(ReturnButtonPressed).AddTo(this);
            _view.QuitButton.MouseClickStream.Use().Subscribe(QuitButtonPressed).AddTo(this);
            _view.ShowPasswordButton.MouseClickStream.Use().Subscribe(OnShowPasswordPressed).AddTo(this);
            _view.PrivacyPolicyButton.MouseClickStream.Use().Subscribe(OnPrivacyPolicyPressed).AddTo(this);
            // Focus gain and loss bracket one email edit; together they decide whether
            // AutofillUsername runs.
            _view.EmailField.FocusGainedStream.Subscribe(OnEmailFieldFocusGain).AddTo(this);
            _view.EmailField.FocusLostStream.Subscribe(OnEmailFieldFocusLost).AddTo(this);

            // This is a plain event, not a stream, so Dispose has to unsubscribe it by hand.
            _view.FieldsPanel.ValueChanged += UpdateFieldsPanelBackgroundVisibility;

            // Options must exist before any request is built, because DropdownField.Value reads
            // the Tag of the selected option.
            PopulateDropdowns();
            PopulateRegistryFieldsDictionary();
        }

        /// <summary>
        /// Runs on any scroll change and shows the panel background only while the content needs
        /// vertical scrolling.
        /// </summary>
        private void UpdateFieldsPanelBackgroundVisibility(Vector2 scroll)
        {
            _view.FieldsPanelBackground.gameObject.SetActive(_view.FieldsPanel.VerticalScrollingNeeded);
        }

        /// <summary>
        /// Resets the form for a fresh attempt by unlocking input, clearing each wrapper's value,
        /// error text and error border, blanking the status and re-masking the password, and only
        /// then showing the root. Enabled and required states are left as UpdateOptionalFieldsState
        /// set them.
        /// </summary>
        public void Show()
        {
            SetInteractableState(true);
            // The scroll reset is deferred to the end of the frame, so it lands after the root is
            // activated below.
            ResetScrollPanelPosition();

            foreach (var registryField in _registryFields.Values)
            {
                // For a dropdown this selects index 0, the Unspecified option.
                registryField.ClearValue();
                registryField.ErrorMessage = "";
                registryField.IsInvalid = false;
            }

            SetStatusText("", false);

            // Assigning through the property also resets the input type and the show/hide icons.
            ShowPassword = false;
            _view.Root.gameObject.SetActive(true);
        }

        public void ResetScrollPanelPosition()
        {
            _asyncProcessor.Process(ResetScrollPanelPositionInternal());
        }

        /// <summary>
        /// Waits for the end of the current frame before writing, so the position applies after the
        /// rest of the frame's work, including activation in Show; a normalized position of 1 is
        /// the top of the content.
        /// </summary>
        async Task ResetScrollPanelPositionInternal()
        {
            await Awaiters.EndOfFrame;

            _view.FieldsPanel.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Only deactivates the root; field values, errors and subscriptions are kept until the
        /// next Show or Dispose.
        /// </summary>
        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Enum.GetValues returns members sorted by numeric value, so Unspecified (0) becomes
        /// option 0, which DropdownField.ClearValue relies on. Each option's Tag is the enum name;
        /// for example, CompanySizeRange.Under500 shows "100-499" and submits "Under500". Options
        /// are appended, not replaced, and Construct runs this once.
        /// </summary>
        public void PopulateDropdowns()
        {
            foreach (IndustryType industryType in (IndustryType[])Enum.GetValues(typeof(IndustryType)))
            {
                _view.IndustryTypeDropdown.options.Add(
                    new MgDropdown.OptionData(ReadableIndustryType[industryType], null, industryType.ToString()));
            }

            foreach (Title title in (Title[])Enum.GetValues(typeof(Title)))
            {
                _view.TitleDropdown.options.Add(
                    new MgDropdown.OptionData(ReadableTitle[title], null, title.ToString()));
            }

            foreach (CompanySizeRange companySizeRange in (CompanySizeRange[])Enum.GetValues(typeof(CompanySizeRange)))
            {
                _view.CompanySizeDropdown.options.Add(
                    new MgDropdown.OptionData(ReadableCompanySizeRange[companySizeRange], null, companySizeRange.ToString()));
            }
        }

        /// <summary>
        /// Wraps each widget set in a RegisterField and registers it under its name. Name, Email,
        /// Username and Password get no FieldPanel or OptionalLabel, so setting IsEnabled or
        /// IsRequired on them changes only the flag, not what is shown.
        /// </summary>
        private void PopulateRegistryFieldsDictionary()
        {
            // These colors are static and shared by every RegisterField, so the view of the most
            // recently constructed screen decides them.
            RegisterField.DefaultColor = _view.DefaultBorderColor;
            RegisterField.ErrorColor = _view.ErrorBorderColor;

            var nameField = new TextInputField(RegisterFieldNames.Name, _view.FullNameField)
            {
                FieldBorder = _view.FullNameFieldBorder,
                ErrorText = _view.FullNameErrorText,
            };

            var emailField = new TextInputField(RegisterFieldNames.Email, _view.EmailField)
            {
                FieldBorder = _view.EmailFieldBorder,
                ErrorText = _view.EmailErrorText,
            };

            var usernameField = new TextInputField(RegisterFieldNames.Username, _view.UsernameField)
            {
                FieldBorder = _view.UsernameFieldBorder,
                ErrorText = _view.UsernameErrorText,
            };

            var passwordField = new TextInputField(RegisterFieldNames.Password, _view.PasswordField)
            {
                FieldBorder = _view.PasswordFieldBorder,
                ErrorText = _view.PasswordErrorText,
            };

            var companyField = new TextInputField(RegisterFieldNames.CompanyName, _view.CompanyNameField)
            {
                FieldPanel = _view.CompanyName,
                FieldBorder = _view.CompanyNameBorder,
                ErrorText = _view.CompanyNameErrorText,
                OptionalLabel = _view.CompanyNameOptionalLabel,
            };

            var companyRangeField = new DropdownField(RegisterFieldNames.CompanySizeRange, _view.CompanySizeDropdown)
            {
                FieldPanel = _view.CompanySizeRange,
                FieldBorder = _view.CompanySizeRangeBorder,
                ErrorText = _view.CompanySizeRangeErrorText,
                OptionalLabel = _view.CompanySizeRangeOptionalLabel,
            };

            var countryField = new TextInputField(RegisterFieldNames.Country, _view.CountryField)
            {
                FieldPanel = _view.Country,
                FieldBorder = _view.CountryBorder,
                ErrorText = _view.CountryErrorText,
                OptionalLabel = _view.CountryOptionalLabel,
            };

            var elementField = new TextInputField(RegisterFieldNames.Element, _view.ElementField)
            {
                FieldPanel = _view.Element,
                FieldBorder = _view.ElementBorder,
                ErrorText = _view.ElementErrorText,
                OptionalLabel = _view.ElementOptionalLabel,
            };

            var industryTypeField = new DropdownField(RegisterFieldNames.IndustryType, _view.IndustryTypeDropdown)
            {
                FieldPanel = _view.IndustryType,
                FieldBorder = _view.IndustryTypeBorder,
                ErrorText = _view.IndustryTypeErrorText,
                OptionalLabel = _view.IndustryTypeOptionalLabel,
            };

            var rankField = new TextInputField(RegisterFieldNames.Rank, _view.RankField)
            {
                FieldPanel = _view.Rank,
                FieldBorder = _view.RankBorder,
                ErrorText = _view.RankErrorText,
                OptionalLabel = _view.RankOptionalLabel,
            };

            var referralField = new TextInputField(RegisterFieldNames.Referral, _view.ReferralField)
            {
                FieldPanel = _view.Referral,
                FieldBorder = _view.ReferralBorder,
                ErrorText = _view.ReferralErrorText,
                OptionalLabel = _view.ReferralOptionalLabel,
            };

            var schoolField = new TextInputField(RegisterFieldNames.School, _view.SchoolField)
            {
                FieldPanel = _view.School,
                FieldBorder = _view.SchoolBorder,
                ErrorText = _view.SchoolErrorText,
                OptionalLabel = _view.SchoolOptionalLabel,
            };

            var titleField = new DropdownField(RegisterFieldNames.Title, _view.TitleDropdown)
            {
                FieldPanel = _view.Title,
                FieldBorder = _view.TitleBorder,
                ErrorText = _view.TitleErrorText,
                OptionalLabel = _view.TitleOptionalLabel,
            };

            // Dictionary.Add throws on a repeated key, so each wrapper must carry a distinct name.
            _registryFields.Add(nameField.Field, nameField);
            _registryFields.Add(emailField.Field, emailField);
            _registryFields.Add(usernameField.Field, usernameField);
            _registryFields.Add(passwordField.Field, passwordField);
            _registryFields.Add(companyField.Field, companyField);
            _registryFields.Add(companyRangeField.Field, companyRangeField);
            _registryFields.Add(countryField.Field, countryField);
            _registryFields.Add(elementField.Field, elementField);
            _registryFields.Add(industryTypeField.Field, industryTypeField);
            _registryFields.Add(rankField.Field, rankField);
            _registryFields.Add(referralField.Field, referralField);
            _registryFields.Add(schoolField.Field, schoolField);
            _registryFields.Add(titleField.Field, titleField);
        }

        /// <summary>
        /// Value is the raw input text, with no trimming; clearing sets it to the empty string.
        /// </summary>
        public class TextInputField : RegisterField
        {
            private MgInputField _inputField;

            public TextInputField(RegisterFieldNames field, MgInputField inputField) : base(field)
            {
                _inputField = inputField;
            }

            public override string Value
            {
                get
                {
                    return _inputField.text;
                }
            }

            public override void ClearValue()
            {
                _inputField.text = "";
            }
        }

        public class DropdownField : RegisterField
        {
            private MgDropdown _dropdown;

            public DropdownField(RegisterFieldNames field, MgDropdown dropdown) : base(field)
            {
                _dropdown = dropdown;
            }

            public override string Value
            {
                get
                {
                    // Returns the selected option's Tag, which PopulateDropdowns sets to the enum
                    // name, e.g. "Unspecified" at index 0. The cast expects every option's Tag to
                    // be a string.
                    var tag = (string)_dropdown.options[_dropdown.value].Tag;
                    return tag;
                }
            }

            public override void ClearValue()
            {
                // Index 0 is the Unspecified placeholder because of the order in which
                // PopulateDropdowns adds options.
                _dropdown.value = 0;
            }
        }

        /// <summary>
        /// Shared state for one form field: its name, its last error text, and flags that drive
        /// border color, optional-label visibility and panel visibility. FieldBorder and ErrorText
        /// must be set before ErrorMessage or IsInvalid is assigned, because those setters write to
        /// them with no null check; FieldPanel and OptionalLabel may be null.
        /// </summary>
        public abstract class RegisterField
        {
            public static Color ErrorColor;
            public static Color DefaultColor;

            public MgMonoControl FieldPanel;
            public MgImage FieldBorder;
            public MgText ErrorText;
            public MgText OptionalLabel;
            public abstract string Value { get; }

            private RegisterFieldNames _field;
            public RegisterFieldNames Field => _field;

            private string _errorMessage;
            private bool _isInvalid;
            /// <summary>
            /// Defaults to false, and PopulateUserRegisterModelFromFields skips disabled fields, so
            /// a field contributes to a request only after UpdateFieldState enables it.
            /// </summary>
            private bool _isEnabled;
            private bool _isRequired;

            public RegisterField(RegisterFieldNames field)
            {
                _field = field;
            }

            public string ErrorMessage
            {
                get => _errorMessage;
                set
                {
                    _errorMessage = value;
                    ErrorText.text = _errorMessage;
                }
            }

            public bool IsInvalid
            {
                get => _isInvalid;
                set
                {
                    _isInvalid = value;
                    // The border color follows the static pair set in
                    // PopulateRegistryFieldsDictionary.
                    FieldBorder.color = _isInvalid ? ErrorColor : DefaultColor;
                }
            }

            public bool IsRequired
            {
                get => _isRequired;
                set
                {
                    _isRequired = value;
                    // The optional label is visible only while the field is not required.
                    if (OptionalLabel != null)
                        OptionalLabel.gameObject.SetActive(!_isRequired);
                }
            }

            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    _isEnabled = value;
                    // A field without a FieldPanel keeps the flag but stays visible either way.
                    if (FieldPanel != null)
                        FieldPanel.gameObject.SetActive(_isEnabled);
                }
            }

            public abstract void ClearValue();
        }

        /// <summary>
        /// CreateView fills these properties from the UI built in Construct, matching each one by
        /// the tag in its attribute; UiTagRoot marks the root control.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; } 

            [UiTag("DefaultBorderColor")]
            public Color DefaultBorderColor { get; private set; }

            [UiTag("ErrorBorderColor")]
            public Color ErrorBorderColor { get; private set; }

            [UiTag("Status")]
            public MgText Status { get; private set; }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor { get; private set; }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor { get; private set; }

            [UiTag("PrivacyPolicyButton")]
            public MgButton PrivacyPolicyButton { get; private set; }

            [UiTag("RegisterButton")]
            public MgButton RegisterButton { get; private set; }

            [UiTag("ReturnButton")]
            public MgButton ReturnButton { get; private set; }

            [UiTag("QuitButton")]
            public MgButton QuitButton { get; private set; }

            [UiTag("ShowPasswordButton")]
            public MgButton ShowPasswordButton { get; private set; }

            [UiTag("PasswordHideIcon")]
            public MgImage PasswordHideIcon { get; private set; }

            [UiTag("PasswordShowIcon")]
            public MgImage PasswordShowIcon { get; private set; }

            [UiTag("FieldsPanel")]
            public MgScrollPanel FieldsPanel { get; private set; }

            /// <summary>
            /// The tags here differ from the property names: the background and scrollbar are
            /// looked up as ScrollViewBackground and ScrollViewScrollbar.
            /// </summary>
            [UiTag("ScrollViewBackground")]
            public MgImage FieldsPanelBackground { get; private set; }

            [UiTag("ScrollViewScrollbar")]
            public MgScrollbar FieldsPanelScrollBar { get; private set; }

            [UiTag("FullName")]
            public MgInputField FullNameField { get; private set; }

            [UiTag("FullNameFieldBorder")]
            public MgImage FullNameFieldBorder { get; private set; }

            [UiTag("FullNameErrorText")]
            public MgText FullNameErrorText { get; private set; }

            [UiTag("Email")]
            public MgInputField EmailField { get; private set; }

            [UiTag("EmailFieldBorder")]
            public MgImage EmailFieldBorder { get; private set; }

            [UiTag("EmailErrorText")]
            public MgText EmailErrorText { get; private set; }

            [UiTag("Username")]
            public MgInputField UsernameField { get; private set; }

            [UiTag("UsernameFieldBorder")]
            public MgImage UsernameFieldBorder { get; private set; }

            [UiTag("UsernameErrorText")]
            public MgText UsernameErrorText { get; private set; }

            [UiTag("Password")]
            public MgInputField PasswordField { get; private set; }

            [UiTag("PasswordFieldBorder")]
            public MgImage PasswordFieldBorder { get; private set; }

            [UiTag("PasswordErrorText")]
            public MgText PasswordErrorText { get; private set; }

            [UiTag("CompanyName")]
            public MgMonoControl CompanyName { get; private set; }

            [UiTag("CompanyNameField")]
            public MgInputField CompanyNameField { get; private set; }

            [UiTag("CompanyNameBorder")]
            public MgImage CompanyNameBorder { get; private set; }

            [UiTag("CompanyNameErrorText")]
            public MgText CompanyNameErrorText { get; private set; }

            [UiTag("CompanyNameOptionalLabel")]
            public MgText CompanyNameOptionalLabel { get; private set; }

            [UiTag("CompanySizeRange")]
            public MgMonoControl CompanySizeRange { get; private set; }

            [UiTag("CompanySizeRangeDropdown")]
            public MgDropdown CompanySizeDropdown { get; private set; }

            [UiTag("CompanySizeRangeBorder")]
            public MgImage CompanySizeRangeBorder { get; private set; }

            [UiTag("CompanySizeRangeErrorText")]
            public MgText CompanySizeRangeErrorText { get; private set; }

            [UiTag("CompanySizeRangeOptionalLabel")]
            public MgText CompanySizeRangeOptionalLabel { get; private set; }

            [UiTag("Country")]
            public MgMonoControl Country { get; private set; }

            [UiTag("CountryField")]
            public MgInputField CountryField { get; private set; }

            [UiTag("CountryBorder")]
            public MgImage CountryBorder { get; private set; }

            [UiTag("CountryErrorText")]
            public MgText CountryErrorText { get; private set; }

            [UiTag("CountryOptionalLabel")]
            public MgText CountryOptionalLabel { get; private set; }

            [UiTag("Element")]
            public MgMonoControl Element { get; private set; }

            [UiTag("ElementField")]
            public MgInputField ElementField { get; private set; }

            [UiTag("ElementBorder")]
            public MgImage ElementBorder { get; private set; }

            [UiTag("ElementErrorText")]
            public MgText ElementErrorText { get; private set; }

            [UiTag("ElementOptionalLabel")]
            public MgText ElementOptionalLabel { get; private set; }

            [UiTag("IndustryType")]
            public MgMonoControl IndustryType { get; private set; }

            [UiTag("IndustryTypeDropdown")]
            public MgDropdown IndustryTypeDropdown { get; private set; }

            [UiTag("IndustryTypeBorder")]
            public MgImage IndustryTypeBorder { get; private set; }

            [UiTag("IndustryTypeErrorText")]
            public MgText IndustryTypeErrorText { get; private set; }

            [UiTag("IndustryTypeOptionalLabel")]
            public MgText IndustryTypeOptionalLabel { get; private set; }

            [UiTag("Rank")]
            public MgMonoControl Rank { get; private set; }

            [UiTag("RankField")]
            public MgInputField RankField { get; private set; }

            [UiTag("RankBorder")]
            public MgImage RankBorder { get; private set; }

            [UiTag("RankErrorText")]
            public MgText RankErrorText { get; private set; }

            [UiTag("RankOptionalLabel")]
            public MgText RankOptionalLabel { get; private set; }

            [UiTag("Referral")]
            public MgMonoControl Referral { get; private set; }

            [UiTag("ReferralField")]
            public MgInputField ReferralField { get; private set; }

            [UiTag("ReferralBorder")]
            public MgImage ReferralBorder { get; private set; }

            [UiTag("ReferralErrorText")]
            public MgText ReferralErrorText { get; private set; }

            [UiTag("ReferralOptionalLabel")]
            public MgText ReferralOptionalLabel { get; private set; }

            [UiTag("School")]
            public MgMonoControl School { get; private set; }

            [UiTag("SchoolField")]
            public MgInputField SchoolField { get; private set; }

            [UiTag("SchoolBorder")]
            public MgImage SchoolBorder { get; private set; }

            [UiTag("SchoolErrorText")]
            public MgText SchoolErrorText { get; private set; }

            [UiTag("SchoolOptionalLabel")]
            public MgText SchoolOptionalLabel { get; private set; }

            [UiTag("Title")]
            public MgMonoControl Title { get; private set; }

            [UiTag("TitleDropdown")]
            public MgDropdown TitleDropdown { get; private set; }

            [UiTag("TitleBorder")]
            public MgImage TitleBorder { get; private set; }

            [UiTag("TitleErrorText")]
            public MgText TitleErrorText { get; private set; }

            [UiTag("TitleOptionalLabel")]
            public MgText TitleOptionalLabel { get; private set; }
        }

        /// <summary>
        /// Applies the server's field configuration. Name, Email, Username and Password are first
        /// forced enabled, with Username not required. Then each entry whose Name parses to a
        /// RegisterFieldNames member sets that field's enabled and required flags, and an entry for
        /// one of the first four overrides those defaults. Unknown names are logged and skipped,
        /// fields not listed keep their previous state, and every field processed here has its
        /// error text cleared.
        /// </summary>
        public void UpdateOptionalFieldsState(PortalHelper.ApiProfileField[] optionalFields)
        {
            UpdateFieldState(RegisterFieldNames.Name, true, true);
            UpdateFieldState(RegisterFieldNames.Email, true, true);
            UpdateFieldState(RegisterFieldNames.Username, true, false);
            UpdateFieldState(RegisterFieldNames.Password, true, true);

            foreach (var optionalField in optionalFields)
            {
                RegisterFieldNames fieldName;
                // Enum.TryParse without the ignoreCase flag is case-sensitive and also accepts
                // numeric strings, so "4" maps to CompanyName.
                if (Enum.TryParse(optionalField.Name, out fieldName))
                {
                    UpdateFieldState(fieldName, optionalField.IsEnabled, optionalField.IsRequired);
                }
                else
                {
                    Log.Warn("Failed to parse '{0}' as a valid register field name when populating the optional register fields", optionalField.Name);
                }
            }

            // Returns to the top right away, after panels may have been shown or hidden above.
            _view.FieldsPanel.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Names must match server field names exactly to parse in UpdateOptionalFieldsState, and
        /// the order fixes the numbers a numeric name maps to.
        /// </summary>
        public enum RegisterFieldNames
        {
            Name,
            Email,
            Username,
            Password,
            CompanyName,
            CompanySizeRange,
            Country,
            Element,
            IndustryType,
            Rank,
            Referral,
            School,
            Title
        }

        /// <summary>
        /// Unspecified must remain the zero member so it becomes dropdown option 0, the value
        /// ClearValue selects.
        /// </summary>
        public enum Title
        {
            Unspecified,
            Employee,
            ProjectManager,
            InstructionalDesigner,
            Programmer,
            SubjectMatterExpert,
            MultimediaDeveloper,
            Other
        }
        /// <summary>
        /// As with Title, Unspecified must stay zero, and any new member needs a
        /// ReadableIndustryType label.
        /// </summary>
        public enum IndustryType
        {
            Unspecified,
            AerospaceAndDefense,
            Energy,
            Automotive,
            HealthCare,
            OilAndGas,
            TrainingAndSimulation,
            ManufacturingOrIndustrial,
            Other
        }

        /// <summary>
        /// Unspecified must stay zero, and any new member needs a ReadableCompanySizeRange label.
        /// </summary>
        public enum CompanySizeRange
        {
            Unspecified,
            Under100,
            Under500,
            Under1000,
            Under5000,
            Under10000,
            Over10000
        }

        /// <summary>
        /// Asserts that the name is mapped, then sets enabled, required and error text; the default
        /// errorMessage clears any earlier error. IsInvalid is not touched, so the border color
        /// stays as it was.
        /// </summary>
        private void UpdateFieldState(RegisterFieldNames field, bool isEnabled, bool isRequired, string errorMessage = "")
        {
            Assert.That(_registryFields.ContainsKey(field), "Registry field '{0}' is not mapped to it's UI", field.ToString());
            var registryField = _registryFields[field];
            registryField.IsEnabled = isEnabled;
            registryField.IsRequired = isRequired;
            registryField.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Error status uses the view's error color; anything else uses the default color.
        /// </summary>
        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.text = text;
            _view.Status.color = isError ? _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        /// <summary>
        /// Removes the scroll handler added in Construct and destroys the root GameObject before
        /// the base Dispose runs.
        /// </summary>
        public override void Dispose()
        {
            _view.FieldsPanel.ValueChanged -= UpdateFieldsPanelBackgroundVisibility;

            if (_view != null && _view.Root != null)
                GameObject.Destroy(_view.Root.gameObject);

            base.Dispose();
        }

        /// <summary>
        /// Ignores non-left clicks and clicks while locked. The model is read from the fields
        /// before the form is locked; the request then runs through the async processor, and
        /// onFinish unlocks the form again.
        /// </summary>
        private void RegisterButtonPressed(MgMouseClickArgs args)
        {
            if (args.Button != MouseButtons.Left || !_allowInput)
                return;

            var registerModel = PopulateUserRegisterModelFromFields(_registryFields.Values);

            SetInteractableState(false);

            _asyncProcessor.Process(RegisterUser(registerModel),
                onFinish: (_) =>
                    {
                        SetInteractableState(true);
                    });
        }

        /// <summary>
        /// Clears old error markings and the status, then awaits the portal. On success it reports
        /// this and emits the email. On failure it blanks the password, scrolls to the top and
        /// shows per-field errors when the response was parsed, or otherwise the response's error
        /// message as the status.
        /// </summary>
        async Task RegisterUser(PortalHelper.ApiRegisterModel registerModel)
        {
            // Clear the UI
            foreach (var registryField in _registryFields.Values)
            {
                registryField.ErrorMessage = "";
                registryField.IsInvalid = false;
            }

            SetStatusText("", false);

            // The form stays locked by RegisterButtonPressed for the whole wait, so repeated
            // clicks are ignored.
            var response = await _portalHelper.Register(registerModel);

            if (response.Succeeded)
            {
                SetStatusText("Registered account", false);
                SuccessfulRegisterSubject.OnNext(registerModel.Email);
            }
            else
            {
                // Note that we keep the other field values the same in case they want to 
                // try to register again after correcting the issues
                PasswordField = "";
                _view.FieldsPanel.verticalNormalizedPosition = 1f;

                if (response.ParsedErrorResponse != null)
                {
                    UpdateUiFromFailedRegister(response.ParsedErrorResponse);
                }
                else
                {
                    SetStatusText(response.ErrorMessage, false);
                }
            }
        }

        /// <summary>
        /// Field errors are applied first, then the overall status is set in the error color.
        /// </summary>
        private void UpdateUiFromFailedRegister(PortalHelper.ApiRegisterErrorResponse errorData)
        {
            UpdateUiFromFailedRegister(errorData.Name, RegisterFieldNames.Name);
            UpdateUiFromFailedRegister(errorData.Email, RegisterFieldNames.Email);
            UpdateUiFromFailedRegister(errorData.Username, RegisterFieldNames.Username);
            UpdateUiFromFailedRegister(errorData.Password, RegisterFieldNames.Password);
            UpdateUiFromFailedRegister(errorData.CompanyName, RegisterFieldNames.CompanyName);
            UpdateUiFromFailedRegister(errorData.CompanySizeRange, RegisterFieldNames.CompanySizeRange);
            UpdateUiFromFailedRegister(errorData.Element, RegisterFieldNames.Element);
            UpdateUiFromFailedRegister(errorData.IndustryType, RegisterFieldNames.IndustryType);
            UpdateUiFromFailedRegister(errorData.Rank, RegisterFieldNames.Rank);
            UpdateUiFromFailedRegister(errorData.Referral, RegisterFieldNames.Referral);
            UpdateUiFromFailedRegister(errorData.School, RegisterFieldNames.School);
            UpdateUiFromFailedRegister(errorData.Title, RegisterFieldNames.Title);

            SetStatusText("Failed to register a new account", true);
        }

        /// <summary>
        /// A null array leaves that field as RegisterUser cleared it. Only the first message is
        /// shown, so {"taken", "too short"} displays "taken".
        /// </summary>
        private void UpdateUiFromFailedRegister(string[] errors, RegisterFieldNames fieldId)
        {
            if (errors != null && _registryFields.ContainsKey(fieldId))
            {
                var field = _registryFields[fieldId];
                field.IsInvalid = true;
                field.ErrorMessage = errors[0];
            }
            
        }

        /// <summary>
        /// Sets the click-handler gate and toggles the interactable flag on the listed buttons and
        /// on the name, email and password inputs. Other inputs and the quit and show-password
        /// buttons keep their interactable state, but their click handlers still check _allowInput.
        /// </summary>
        private void SetInteractableState(bool state)
        {
            _allowInput = state;

            _view.PrivacyPolicyButton.interactable = state;
            _view.RegisterButton.interactable = state;
            _view.ReturnButton.interactable = state;
            _view.FullNameField.interactable = state;
            _view.EmailField.interactable = state;
            _view.PasswordField.interactable = state;
        }

        private void ReturnButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
                return;

            ReturnToSignInSubject.OnNext();
        }

        private void QuitButtonPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
                return;

            QuitButtonPressedSubject.OnNext();
        }

        /// <summary>
        /// Toggles through the property so that the input type and icons follow.
        /// </summary>
        private void OnShowPasswordPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
                return;
            
            ShowPassword = !ShowPassword;
        }

        private void OnPrivacyPolicyPressed(MgMouseClickArgs args)
        {
            if (!_allowInput || args.Button != MouseButtons.Left)
                return;

            ShowPrivacyPolicySubject.OnNext();           
        }

        private void OnEmailFieldFocusGain()
        {
            _lastEmailValue = _view.EmailField.text;
        }

        /// <summary>
        /// Autofills only when the email changed during this focus, so tabbing through the field
        /// leaves a hand-edited username alone.
        /// </summary>
        private void OnEmailFieldFocusLost()
        {
            if (_lastEmailValue != _view.EmailField.text)
            {
                AutofillUsername();
            }
        }

        /// <summary>
        /// Takes the text before the first '@' when that '@' is not at the start, so "x@y" gives
        /// "x". With no '@' (index -1) or a leading '@' (index 0), the whole email text is used.
        /// The username field is overwritten in every case.
        /// </summary>
        private void AutofillUsername()
        {
            var emailText = _view.EmailField.text;
            var index = emailText.IndexOf('@');

            if (index > 0)
            {
                emailText = emailText.Substring(0, index);
            }

            _view.UsernameField.text = emailText;
        }

        private void ShowPasswordChanged()
        {
            // Standard input type shows plain text; the show icon is visible while masked and the
            // hide icon while revealed.
            _view.PasswordField.inputType = ShowPassword ? MgInputField.InputType.Standard : MgInputField.InputType.Password;
            _view.PasswordShowIcon.gameObject.SetActive(!ShowPassword);
            _view.PasswordHideIcon.gameObject.SetActive(ShowPassword);
        }

        /// <summary>
        /// Copies each enabled field's Value into the model property of the same name; disabled
        /// fields are skipped and leave their property at its default. Dropdowns contribute enum
        /// names such as "Unspecified".
        /// </summary>
        private PortalHelper.ApiRegisterModel PopulateUserRegisterModelFromFields(IEnumerable<RegisterField> fields)
        {
            var registerModel = new PortalHelper.ApiRegisterModel();

            foreach (var field in fields)
            {
                if (!field.IsEnabled)
                    continue;

                switch (field.Field)
                {
                    case RegisterFieldNames.Name:
                        registerModel.Name = field.Value;
                        break;
                    case RegisterFieldNames.Email:
                        registerModel.Email = field.Value;
                        break;
                    case RegisterFieldNames.Username:
                        registerModel.Username = field.Value;
                        break;
                    case RegisterFieldNames.Password:
                        registerModel.Password = field.Value;
                        break;
                    case RegisterFieldNames.CompanyName:
                        registerModel.CompanyName = field.Value;
                        break;
                    case RegisterFieldNames.CompanySizeRange:
                        registerModel.CompanySizeRange = field.Value;
                        break;
                    case RegisterFieldNames.Country:
                        registerModel.Country = field.Value;
                        break;
                    case RegisterFieldNames.Element:
                        registerModel.Element = field.Value;
                        break;
                    case RegisterFieldNames.IndustryType:
                        registerModel.IndustryType = field.Value;
                        break;
                    case RegisterFieldNames.Rank:
                        registerModel.Rank = field.Value;
                        break;
                    case RegisterFieldNames.Referral:
                        registerModel.Referral = field.Value;
                        break;
                    case RegisterFieldNames.School:
                        registerModel.School = field.Value;
                        break;
                    case RegisterFieldNames.Title:
                        registerModel.Title = field.Value;
                        break;
                }
            }

            // The view has no confirm-password input, so the confirm value mirrors the password.
            registerModel.ConfirmPassword = registerModel.Password;

            return registerModel;
        }

        /// <summary>
        /// Zenject factory: Create(root) builds the screen and passes root to the [Inject]
        /// Construct method.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AccountRegisterScreen>
        {
        }
    }
}
