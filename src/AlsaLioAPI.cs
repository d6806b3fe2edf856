/*
 * Turns an action and an optional Outlook mail item into a request state without sending anything.
 * InitRequest fills a query-argument table and, for learning actions, a body-argument table. It
 * then passes both tables, the action and the mail to the injected factory, which also supplies
 * the user name.
 */
using Microsoft.Office.Interop.Outlook;
using System;

namespace TalneNix
{
    class Api
    {
        /// <summary>
        /// Set once in the constructor. It provides User for the account-based actions and builds
        /// the final request state.
        /// </summary>
        private IRequestStateFactory _Factory;

        internal Api(IRequestStateFactory factory)
        {
            _Factory = factory;
        }

        internal IRequestState InitRequest(IApiAction action, MailItem mail)
        {
            HttpArguments get = new HttpArguments();
            HttpArguments args = new HttpArguments();
            /*
             * Build a list of arguments according to the action.
             * */
            switch(action.Id)
            {
                case ApiAction.ActionId.BlacklistAdd:
                case ApiAction.ActionId.WhitelistAdd:
                        // Add actions set an extra comment argument, then jump to the remove
                        // branch so they also carry the sender. For example, BlacklistAdd yields
                        // the comment and sender keys.
                        get["comment"] = "Added using STOAv3";
                        goto case ApiAction.ActionId.BlacklistRemove;
                case ApiAction.ActionId.BlacklistRemove:
                case ApiAction.ActionId.WhitelistRemove:
                case ApiAction.ActionId.CheckListed:
                        // With no mail, the sender key is still sent, with an empty value rather
                        // than being omitted.
                        get["sender"] = mail != null ? mail.SenderEmailAddress : "";
                        
                        break;

                case ApiAction.ActionId.CheckUser:

                case ApiAction.ActionId.NewPassword:

                    // CheckUser and NewPassword share this branch, so both send the same address
                    // and method arguments.
                    get["address"] = _Factory.User;
                    get["method"] = "checkuser";
                    break;

                case ApiAction.ActionId.Report:
                    get["name"] = _Factory.User;
                    break;
            }

            /*
             * Also build up the mail body data if we need it.
             * */
            if ((action.Id == ApiAction.ActionId.LearnSpam || action.Id == ApiAction.ActionId.LearnHam) && mail != null)
            {
                // Learn actions get no query arguments from the switch. Without a mail they reach
                // the factory with both tables empty.
                args["type"] = action.Id == ApiAction.ActionId.LearnSpam ? "Spam" : "Ham";
                // Ampersands in the body become a placeholder token. HttpArguments.ToString
                // URL-encodes values, so the server receives the token text rather than an encoded
                // ampersand.
                args["mail_body"] = mail.Body.Replace("&", "%%ampersand%%");
            }
            return _Factory.Create(action, get, args, mail);
        }
    }
}
