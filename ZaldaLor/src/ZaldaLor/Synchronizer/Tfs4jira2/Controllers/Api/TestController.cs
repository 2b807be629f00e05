/*
 * Test endpoints under api/test. One echoes an optional route segment back as plain text, and the
 * other always throws an ApplicationException numbered by the integer route id, both behind the
 * exception logging filter.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/test")]
    public class TestController : ApiController {
        [HttpGet, HttpPost]
        [Route("testone/{s?}")]
        [ExceptionLoggingFilter]
        public HttpResponseMessage TestOne(string s = null) {
            // An omitted s is null, which concatenates as an empty string.
            return new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent("You've said: " + s)
            };
        }

        [HttpGet]
        [Route("throw/{id:int}")]
        [ExceptionLoggingFilter]
        public HttpResponseMessage TestThrow(int id) {
            throw new ApplicationException($"Test error #{id}");
        }
    }
}
