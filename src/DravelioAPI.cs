/*
 * Keeps an access token with a local expiry time and builds request parameters from a string
 * dictionary. Params turns into a form-encoded POST body, or into a GET path suffix that starts
 * with the token or "/anon" and then adds key=value pairs.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Windows;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace NortaRio
{
    internal class AccessToken
    {
        private readonly string m_token;
        private readonly DateTime m_timestamp;
        public AccessToken(string token, int time)
        {
            m_token = token;
            // Expiry is set 20 seconds before the stated lifetime ends, so a time of 3600 gives
            // about 59 min 40 s, and any time under 20 is already expired.
            m_timestamp = DateTime.Now.AddSeconds(time - 20);
        }
        public Boolean isValid()
        {
            return m_token != null && DateTime.Now < m_timestamp;
        }

        public override string ToString(){ return m_token; }
    }


    // http params without urlencoding
    internal class Params : Dictionary<string, string>
    {
        public Params() { }
        public Params(AccessToken token)
        {
            this.m_token = token;
        }
        private AccessToken m_token;
        public FormUrlEncodedContent Post()
        {
            return new FormUrlEncodedContent(this);
        }
        public string Get()
        {
            string result   = "";
            string symbol   = "?";
            string t        = m_token == null ? null : m_token.ToString();

            // A missing token, or one of three characters or fewer, falls back to "/anon".
            if(t != null && t.Length > 3)
                result = "/" + t;
            else
                result = "/anon";

            foreach (var item in this)
            {
                // Keys and values are joined as they are, so reserved characters pass into the URL
                // unencoded.
                result += symbol + item.Key + "=" + item.Value;
                symbol  = "&";
            }
            return result;
        }
    }
}
