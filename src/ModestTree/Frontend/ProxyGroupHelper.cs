/*
 * Validates proxy settings entered as domain, port, username, password and an optional
 * confirmation, and shows the first error found. VerifyFields clears earlier error marks, has
 * CheckErrors reduce the inputs to one FieldError, and maps it to a cached Feedback, where null
 * means valid. Otherwise the Feedback names the field to focus and mark, plus the title and text
 * sent as a failure toast and to the SetStatusText callback when those are set in Settings.
 * ShowCertPinWarning fires a separate warning toast on the constructor's SignalBus.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UnityEngine;
using Zenject;
using System;

namespace ModestTree.Frontend
{
    public class ProxyGroupHelper : DisposableCollectorBase
    {
        /// <summary>
        /// CheckErrors returns one of these, taking the first failing check in the order Empty,
        /// MissingDomain, HttpsUnsupported, InvalidPort, MissingUsername, MissingPassword,
        /// PasswordMismatch, and None when all pass.
        /// </summary>
        public enum FieldError
        {
            None,
            Empty,
            MissingDomain,
            MissingUsername,
            MissingPassword,
            InvalidPort,
            HttpsUnsupported,
            PasswordMismatch
        }

        /// <summary>
        /// The input an error belongs to; Feedback uses it to pick among the five values passed to
        /// GetField.
        /// </summary>
        internal enum Field
        {
            Domain,
            Port,
            Username,
            Password,
            ConfirmPassword
        }

        /// <summary>
        /// One instance per FieldError, cached in the static _feedbackDict and shared by every
        /// ProxyGroupHelper, so it holds no per-helper state.
        /// </summary>
        public class Feedback
        {
            private readonly Field? _field;
            public readonly FieldError Error;
            public readonly string StatusTextTitle;
            public readonly string StatusTextMessage;
            public readonly string InputFieldStatusMessage;

            internal Feedback(
                FieldError error, Field? field,
                string statusTextTitle = null, string statusTextMessage = null, string inputFieldStatusMessage = null)
            {
                Error = error;
                _field = field;
                StatusTextTitle = statusTextTitle;
                StatusTextMessage = statusTextMessage;
                InputFieldStatusMessage = inputFieldStatusMessage;
            }

            /// <summary>
            /// Returns the argument that matches the stored field, or default(T) when none is
            /// stored; for MissingPassword it returns the password argument. VerifyFields calls it
            /// once with the input fields and once with the status controls, so both land on the
            /// same field.
            /// </summary>
            public T GetField<T>(
                T domain, T port, T username, T password, T confirmPassword)
            {
                if (_field.HasValue)
                {
                    switch (_field.Value)
                    {
                        case Field.Domain:
                            return domain;
                        case Field.Port:
                            return port;
                        case Field.Username:
                            return username;
                        case Field.Password:
                            return password;
                        case Field.ConfirmPassword:
                            return confirmPassword;
                    }
                }

                return default(T);
            }
        }

        /// <summary>
        /// Any entry may be left null and the helper skips it; a set confirm field turns on the
        /// PasswordMismatch check. This SignalBus is separate from the constructor's and is used
        /// only for error toasts.
        /// </summary>
        public class Settings
        {
            public MgInputField DomainInputField;
            public MgInputField PortInputField;
            public MgInputField UsernameInputField;
            public MgInputField PasswordInputField;
            public MgInputField ConfirmPasswordInputField;
            
            public MgControlUserInputStatus DomainInputStatus;
            public MgControlUserInputStatus PortInputStatus;
            public MgControlUserInputStatus UsernameInputStatus;
            public MgControlUserInputStatus PasswordInputStatus;
            public MgControlUserInputStatus ConfirmPasswordInputStatus;
            
            public SignalBus SignalBus;

            public Action<string, string, bool> SetStatusText;
        }

        /// <summary>
        /// Passed as the toast Duration in ShowCertPinWarning.
        /// </summary>
        const int PinCertificateWarningDuration = -1;
        /// <summary>
        /// Static, so the cache is shared across instances; None and Empty are stored with a null
        /// value.
        /// </summary>
        private static readonly Dictionary<FieldError, Feedback> _feedbackDict = new Dictionary<FieldError, Feedback>();
        private readonly SignalBus _signalBus;
        private readonly Settings _settings;

        public ProxyGroupHelper(SignalBus signalBus, Settings settings)
        {
            _signalBus = signalBus;
            _settings = settings;
        }

        public bool VerifyFields(string domain, string port, string username, string password,
            bool useBorderOnError = true)
        {
            // Clears marks from a previous call first, so after this call at most one field shows
            // an error.
            ResetErrors();

            // The confirm password is read from the input field in Settings, not passed in; it is
            // null when no confirm field is set.
            var feedback = GetFeedback(CheckErrors(domain, port, username, password,
                _settings.ConfirmPasswordInputField));

            // There are no errors, the fields are valid
            if (feedback == null)
            {
                // None and Empty both map to a null Feedback, so entirely empty settings count as
                // valid.
                return true;
            }

            // No UI for feedback, that's all we can do
            if (useBorderOnError == false)
            {
                // With this false the caller gets only the result: no focus, no mark, no toast and
                // no status text.
                return false;
            }

            // Set focus and cursor to text
            var inputField = feedback.GetField(
                _settings.DomainInputField,
                _settings.PortInputField,
                _settings.UsernameInputField,
                _settings.PasswordInputField,
                _settings.ConfirmPasswordInputField
            );

            // Null for the default Feedback, which has no field, or when that input is not set in
            // Settings.
            if (inputField != null)
            {
                inputField.ActivateInputField();
                // Puts the caret after the existing text.
                inputField.SelectionFocusPosition = inputField.Text.Length;
            }

            // Set the status message for the field with the error
            var inputFieldStatus = feedback.GetField(
                _settings.DomainInputStatus,
                _settings.PortInputStatus,
                _settings.UsernameInputStatus,
                _settings.PasswordInputStatus,
                _settings.ConfirmPasswordInputStatus
            );

            if (inputFieldStatus != null)
            {
                // The message is an empty string only for the default Feedback.
                inputFieldStatus.CurrentMessage = feedback.InputFieldStatusMessage;
                inputFieldStatus.CurrentStatus = MgControlUserInputStatus.Status.Error;
            }

            // Toast/mgtext status notifications
            if (_settings.SignalBus != null)
            {
                _settings.SignalBus.Fire(new FrontendToastMessageSignal(
                    feedback.StatusTextTitle,
                    feedback.StatusTextMessage,
                    ToastHandler.Types.Failure
                ));
            }

            if (_settings.SetStatusText != null)
            {
                // The true argument flags the text as an error.
                _settings.SetStatusText(feedback.StatusTextTitle, feedback.StatusTextMessage, true);
            }

            return false;
        }

        public void ResetErrors()
        {
            // Null-conditional calls let callers leave any status control unset.
            _settings.DomainInputStatus?.Reset();
            _settings.PortInputStatus?.Reset();
            _settings.UsernameInputStatus?.Reset();
            _settings.PasswordInputStatus?.Reset();
            _settings.ConfirmPasswordInputStatus?.Reset();
        }

        public void ShowCertPinWarning()
        {
            // Built on each call with the warning type and PinCertificateWarningDuration, and sent
            // on the constructor's bus rather than Settings.SignalBus.
            var signal = new FrontendToastMessageSignal("Certificate Pinning will be disabled",
                "Only disable certificate pinning when explicitly instructed by your IT department based on your proxy configuration.",
                ToastHandler.Types.Warning,
                PinCertificateWarningDuration
            );
            _signalBus.Fire(signal);
        }

        private static FieldError CheckErrors(string domain, string port, string username, string password,
            MgInputField confirmPasswordInputField = null)
        {
            // True whenever the confirm field exists, even with empty text; only then does the
            // mismatch check run.
            var confirmPasswordSpecified = confirmPasswordInputField != null;
            var confirmPassword = confirmPasswordInputField?.Text;

            // All fields are optional
            if (string.IsNullOrEmpty(domain)
                && string.IsNullOrEmpty(port)
                && string.IsNullOrEmpty(username)
                && string.IsNullOrEmpty(password)
                && string.IsNullOrEmpty(confirmPassword))
            {
                return FieldError.Empty;
            }

            // Domain must be specified
            if (string.IsNullOrEmpty(domain))
            {
                return FieldError.MissingDomain;
            }

            // It is not supported at the moment to specify https proxies
            if (domain.CaseInsensitiveStartsWith("https://"))
            {
                return FieldError.HttpsUnsupported;
            }

            // Validate port
            ushort portNum;
            // A port is required once any field is filled: null or empty fails, as does anything
            // outside 0 to 65535, so "8080" passes and "70000" or "-1" fails.
            if (!ushort.TryParse(port, out portNum))
            {
                return FieldError.InvalidPort;
            }

            var hasUsername = !string.IsNullOrEmpty(username);
            var hasPassword = !string.IsNullOrEmpty(password);
            var hasConfirmPassword = !string.IsNullOrEmpty(confirmPassword);

            // User name and password can not be used separately
            if (hasUsername || hasPassword || hasConfirmPassword)
            {
                if (hasUsername == false)
                {
                    return FieldError.MissingUsername;
                }

                if (hasPassword == false)
                {
                    return FieldError.MissingPassword;
                }

                // Plain string equality; with a confirm field present but empty and a password
                // set, this gives PasswordMismatch.
                if (confirmPasswordSpecified && password != confirmPassword)
                {
                    return FieldError.PasswordMismatch;
                }
            }

            return FieldError.None;
        }

        private static Feedback GetFeedback(FieldError error)
        {
            Feedback feedback;

            // The first call per error builds the Feedback and later calls return the same object;
            // for None and Empty the stored null is found and returned.
            if (_feedbackDict.TryGetValue(error, out feedback))
                return feedback;

            var newFeedback = CreateFeedback(error);
            _feedbackDict.Add(error, newFeedback);

            return newFeedback;
        }

        private static Feedback CreateFeedback(FieldError proxyError)
        {
            // Every FieldError member has its own case, so default is reached only by values
            // outside the declared members and yields a Feedback with no field.
            switch (proxyError)
            {
                case FieldError.None:
                case FieldError.Empty:
                    // Null tells VerifyFields there is no error to show.
                    return null;
                case FieldError.MissingDomain:
                    return new Feedback(
                        proxyError,
                        Field.Domain,
                        statusTextTitle: "Domain Field Error.",
                        statusTextMessage: "Please fill in Domain field or leave all fields empty.",
                        inputFieldStatusMessage: "Missing Domain."
                    );
                // The 0 to 65535 range in the text is the ushort range that CheckErrors parses
                // into.
                case FieldError.InvalidPort:
                    return new Feedback(
                        proxyError,
                        Field.Port,
                        statusTextTitle: "Port Field Error.",
                        statusTextMessage: "Port field must be a number between 0 and 65535.",
                        inputFieldStatusMessage: "Must be a number between 0 and 65535."
                    );
                case FieldError.MissingUsername:
                    return new Feedback(
                        proxyError,
                        Field.Username,
                        statusTextTitle: "Username Field Error.",
                        statusTextMessage: "Please fill in Username field or leave Password field empty.",
                        inputFieldStatusMessage: "Missing Username."
                    );
                case FieldError.MissingPassword:
                    return new Feedback(
                        proxyError,
                        Field.Password,
                        statusTextTitle: "Password Field Error.",
                        statusTextMessage: "Please fill in Password field or leave Username field empty.",
                        inputFieldStatusMessage: "Missing Password."
                    );
                case FieldError.PasswordMismatch:
                    return new Feedback(
                        proxyError,
                        Field.ConfirmPassword,
                        statusTextTitle: "Password Field Error.",
                        statusTextMessage: "Passwords do not match.",
                        inputFieldStatusMessage: "Passwords do not match."
                    );
                case FieldError.HttpsUnsupported:
                    // Points at the Domain field, the same field as MissingDomain.
                    return new Feedback(
                        proxyError,
                        Field.Domain,
                        statusTextTitle: "Protocol Error.",
                        statusTextMessage: "Https proxies are not currently supported.",
                        inputFieldStatusMessage: "Https proxies are not currently supported."
                    );
                default:
                    return new Feedback(
                        proxyError,
                        null,
                        statusTextTitle: "Proxy Settings Error.",
                        statusTextMessage: "Correct proxy settings or leave them all empty.",
                        inputFieldStatusMessage: ""
                    );
            }
        }
    }
}
