using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Abstractions.Store;
using System.Threading;
using System.Threading.Tasks;
using ZalvaRa.Core.Api.Models;
namespace ZalvaRa.Core.Api.Agent {
    /// <summary>
    /// Builds and executes requests for operations under \agent
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Kiota", "1.0.0")]
    internal class AgentRequestBuilder : BaseRequestBuilder {
        /// <summary>
        /// The Commands property
        /// </summary>
        public global::ZalvaRa.Core.Api.Agent.Commands.CommandsRequestBuilder Commands
        {
            get => new global::ZalvaRa.Core.Api.Agent.Commands.CommandsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The DesiredState property
        /// </summary>
        public global::ZalvaRa.Core.Api.Agent.DesiredState.DesiredStateRequestBuilder DesiredState
        {
            get => new global::ZalvaRa.Core.Api.Agent.DesiredState.DesiredStateRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Enroll property
        /// </summary>
        public global::ZalvaRa.Core.Api.Agent.Enroll.EnrollRequestBuilder Enroll
        {
            get => new global::ZalvaRa.Core.Api.Agent.Enroll.EnrollRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Renew property
        /// </summary>
        public global::ZalvaRa.Core.Api.Agent.Renew.RenewRequestBuilder Renew
        {
            get => new global::ZalvaRa.Core.Api.Agent.Renew.RenewRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// The Report property
        /// </summary>
        public global::ZalvaRa.Core.Api.Agent.Report.ReportRequestBuilder Report
        {
            get => new global::ZalvaRa.Core.Api.Agent.Report.ReportRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Agent.AgentRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="pathParameters">The raw url or the url-template parameters.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AgentRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent", pathParameters) {
        }
        /// <summary>
        /// Instantiates a new <see cref="global::ZalvaRa.Core.Api.Agent.AgentRequestBuilder"/> and sets the default values.
        /// </summary>
        /// <param name="rawUrl">The raw URL to use for the request builder.</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AgentRequestBuilder(string rawUrl, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent", rawUrl) {
        }
    }
}
