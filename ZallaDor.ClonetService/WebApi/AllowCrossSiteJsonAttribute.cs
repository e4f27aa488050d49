/*
 * Adds an "Access-Control-Allow-Origin: *" header to every action response that exists, so pages
 * from any origin can read this API's answers.
 */
using System.Web.Http.Filters;

namespace ZallaDor.ClonetService.WebApi
{
    public class AllowCrossSiteJsonAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Response != null)
                actionExecutedContext.Response.Headers.Add("Access-Control-Allow-Origin", "*");

            base.OnActionExecuted(actionExecutedContext);
        }
    }
}
