app.extra = function () { return app.greet("extra"); };
