/*
 * Lists, releases and leaves the license's computer seats through the relay client, and formats
 * their last-seen times. Each call sends a dictionary with a "cmd" key and reads the reply's
 * "error" through ErrorMessage. ErrorMessage maps an outdated server's "unknown request" to the
 * same text ContactClient uses. Transport exceptions become error strings, so none of these
 * methods throws for a failed request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Firewall;

namespace App
{
    // The computers that use the license (its seats).
    static class LicenseClient
    {
        public sealed class ComputerSeat
        {
            public long Id;
            public string Name = "", LastSeen = "", Version = "";
            public bool IsThis, IsBlocked;
        }

        static string Field(Dictionary<string, object> answer, string key)
        {
            object value;
            return answer != null && answer.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        /// <summary>
        /// Null means success. A missing answer and a server error each give text to show, and
        /// "unknown request" becomes ContactClient.NotAvailableMessage.
        /// </summary>
        internal static string ErrorMessage(Dictionary<string, object> answer)
        {
            if (answer == null)
                return "no answer from the Quametix server";
            string error = Field(answer, "error");
            return error.Length == 0 ? null : ContactClient.IsUnknownRequest(error) ? ContactClient.NotAvailableMessage : error;
        }

        /// <summary>
        /// On any failure it returns null, error is set, and both counts stay 0.
        /// </summary>
        public static List<ComputerSeat> GetSeats(out int max, out int releasesLeft, out string error)
        {
            max = 0;
            releasesLeft = 0;
            error = null;
            if (LicenseManager.Key.Length == 0)
            {
                error = "Enter and check your license key first.";
                return null;
            }
            Dictionary<string, object> answer;
            try
            {
                answer = RelayClient.SendRequest(new Dictionary<string, object>
                {
                    {
                        "cmd",
                        "seats"
                    }
                }, 30, false);
            }
            catch (Exception ex)
            {
                error = "The Quametix server cannot be reached: " + ex.Message;
                return null;
            }
            error = ErrorMessage(answer);
            if (error != null)
                return null;
            // TryParse sets the count to 0 when the field is missing or not a number.
            int.TryParse(Field(answer, "max"), out max);
            int.TryParse(Field(answer, "releases_left"), out releasesLeft);
            List<ComputerSeat> seats = new List<ComputerSeat>();
            object computers;
            // A string value would also be IEnumerable, but its characters are not dictionaries
            // and so are skipped below, as is any other item of the wrong type.
            if (answer.TryGetValue("computers", out computers) && computers is IEnumerable)
            {
                foreach (object item in (IEnumerable)computers)
                {
                    Dictionary<string, object> computer = item as Dictionary<string, object>;
                    if (computer == null)
                        continue;
                    long id;
                    // An id that is missing or cannot be parsed becomes 0; the seat is still
                    // listed.
                    long.TryParse(Field(computer, "id"), out id);
                    // The flags are true only for the text "True", so a missing flag counts as
                    // false.
                    seats.Add(new ComputerSeat
                    {
                        Id = id,
                        Name = Field(computer, "name"),
                        LastSeen = Field(computer, "last_seen"),
                        Version = Field(computer, "version"),
                        IsThis = Field(computer, "this") == "True",
                        IsBlocked = Field(computer, "blocked") == "True"
                    });
                }
            }
            return seats;
        }

        /// <summary>
        /// Returns null on success, otherwise the message to show. Unlike the other calls, this one
        /// sends without checking for a license key.
        /// </summary>
        public static string ReleaseSeat(long computerId)
        {
            try
            {
                return ErrorMessage(RelayClient.SendRequest(new Dictionary<string, object>
                {
                    {
                        "cmd",
                        "seat_release"
                    },
                    {
                        "computer",
                        computerId.ToString(CultureInfo.InvariantCulture)
                    }
                }, 30, false));
            }
            catch (Exception ex)
            {
                return "The Quametix server cannot be reached: " + ex.Message;
            }
        }

        /// <summary>
        /// The caller chooses the timeout.
        /// </summary>
        public static string LeaveSeat(int timeoutSeconds)
        {
            if (LicenseManager.Key.Length == 0)
                return "no license key";
            try
            {
                string error = ErrorMessage(RelayClient.SendRequest(new Dictionary<string, object>
                {
                    {
                        "cmd",
                        "seat_leave"
                    }
                }, timeoutSeconds, false));
                // The relay token is cleared only when the server confirmed the leave; after an
                // error it stays as it was.
                if (error == null)
                    RelayClient.SetToken("");
                return error;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Shows "never" for null or an empty string.
        /// </summary>
        public static string FormatLastSeen(string lastSeen)
        {
            if (string.IsNullOrEmpty(lastSeen))
                return "never";
            DateTime stamp;
            // A trailing " UTC" is dropped, and the text is read as UTC in "yyyy-MM-dd HH:mm" form
            // and shown in local time. For example, on a machine at UTC+2, 13:05 becomes 15:05.
            // Text in any other form is returned unchanged.
            return DateTime.TryParseExact(lastSeen.Replace(" UTC", ""), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out stamp) ? stamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : lastSeen;
        }
    }
}
