/*
 * Checks and stores one outgoing message record per call, with the checks chosen by message type.
 * Alerts need only a subject and keep no recipient. Receipt emails and receipt SMS also need a
 * recipient that passes the data-annotation email or phone check. Each accepted message is written
 * in its own short-lived database context and saved at once, and rejected input is logged, not
 * thrown.
 */
using System.ComponentModel.DataAnnotations;
using System;
using Bririlix.Database;
using Microsoft.EntityFrameworkCore;

namespace Bririlix.Extensions
{
    public static class MessageExtension
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("VENTURE");
        /// <summary>
        /// Returns true only when a row was saved. Rejected input, a message type with no case
        /// here, or any exception gives false. body defaults to an empty string and is stored as
        /// given.
        /// </summary>
        public static bool CreateNew(MessageTypes messageType, string receipient, string subject, string body = "")
        {
            bool ret = false;
            try
            {
                switch(messageType)
                {
                    // The receipient argument is ignored for alerts, so an alert is saved even
                    // with a null or malformed recipient.
                    case MessageTypes.ALERT:
					    if(!string.IsNullOrEmpty(subject))
					    {
						    using (var _context = new EFDBContext())
						    {
							    // MessageTime is local time from DateTime.Now, not UTC.
							    _context.Messages.Add(new Message()
							    {
								    MessageType = (int)messageType,
								    MessageTime = DateTime.Now,                                
								    Subject = subject,
                                    Body = body
							    });
							    // SaveChanges runs before ret is set, so a database failure jumps
							    // to the catch and the method returns false.
							    _context.SaveChanges();
							    ret = true;
						    }
					    }
					    else
					    {
						    logger.Error($"{messageType} - CreateNew - Unable to create Email with missing subject");
                        }
                        break;
                    case MessageTypes.RECEIPTEMAIL:
					    var emailAddressAttribute = new EmailAddressAttribute();                    
					    // The IsNullOrEmpty test is needed because EmailAddressAttribute.IsValid
					    // treats null as valid, and the attribute checks only the address format.
					    if(!string.IsNullOrEmpty(receipient) && emailAddressAttribute.IsValid(receipient))
					    {
						    if(!string.IsNullOrEmpty(subject))
						    {
							    using (var _context = new EFDBContext())
							    {
								    _context.Messages.Add(new Message()
								    {
									    MessageType = (int)messageType,
									    MessageTime = DateTime.Now,
                                        Receipient = receipient,
									    Subject = subject,
                                        Body = body
								    });
								    _context.SaveChanges();
								    ret = true;
							    }
						    }
						    else
						    {
							    logger.Error($"{messageType} - CreateNew - Unable to create Email with missing subject");
						    }
                        }
					    else
					    {
						    logger.Error($"{messageType} - CreateNew - Unable to create Email with missing/invalid receipent");
                        }
                        break;
                    case MessageTypes.RECEIPTSMS:
                        var phoneAttribute = new PhoneAttribute();
                        // This case uses the same order of checks as the email case, with
                        // PhoneAttribute judging the recipient; that attribute also accepts null,
                        // which is why the empty test comes first.
                        if(!string.IsNullOrEmpty(receipient) && phoneAttribute.IsValid(receipient))
                        {
                            if(!string.IsNullOrEmpty(subject))
                            {
                                using (var _context = new EFDBContext())
                                {
                                    _context.Messages.Add(new Message()
                                    {
                                        MessageType = (int)messageType,
                                        MessageTime = DateTime.Now,
                                        Receipient = receipient,
                                        Subject = subject,
                                        Body = body
                                    });
                                    _context.SaveChanges();
                                    ret = true;
                                }
                            }
                            else
                            {
                                logger.Error($"{messageType} - CreateNew - Unable to create SMS with missing subject");
                            }
                        }
                        else
                        {
                            logger.Error($"{messageType} - CreateNew - Unable to create SMS with missing/invalid receipent");
                        }
                        break;
                }                
                // Message types with no case here arrive with ret still false and nothing logged.
                return ret;
            }
            catch (System.Exception e)
            {
                // The exception is logged and failure is reported instead of rethrown, so callers
                // see only the false result.
                logger.Error(e, "Email - CreateNew - An unhandled exception has occurred");
                return false;
            }
        }
    }
}
