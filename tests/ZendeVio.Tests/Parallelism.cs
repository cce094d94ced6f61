// The storefront and back-office hosts keep their web roots in process-wide statics (Template.TemplateRoot, WU roots),
// set by each Startup: test classes of the two programs must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
