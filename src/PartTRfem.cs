/*
 * Builds one fixed mesh from two embedded Base64 strings and outputs it, since the component has
 * no inputs. Process decodes the vertex and face data and shifts the face indices down by one. It
 * then checks the mesh, passes the vertices nearest the lowest and highest Y to SetVertexColors,
 * scales the mesh by 100 about the origin, sets it as output 0 and adds an Atom to Atoms.atoms.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Rhino.Geometry;

namespace RenteTra
{
    [IoId("00000001-ffc8-4058-911d-3d5e64184dcb")]
    public partial class PartTRfem : Component
    {
        /// <summary>
        /// Encoded vertex data, decoded in Process as Point3f values; editing it changes the
        /// geometry of every solve.
        /// </summary>
        static readonly string cob = "AAABAACagqBALOP7vussU0Dh33XVfpEAQJqRG2ztAwBAibQMyfsDAECff1RFRgcAQMs5Q04DDwBAVIMJUl8WAEBtSIlAIKAAQIuAEdgsqgBAwLagn4m4AEAZbM04uNMAQO3pOsCGLg5AT2gdVPtIAUABrxupOLLnP0A0X5kb8gIAQO2POngybQNABsHhkv0REUB8E2k9yJ8IQHhTn1SFR/8/YX3wokzQAUCmbdSSHY36P2xRpF5J4wBAQJWYk9z6DkClmXGXTr7/P3ae08+16QFAEsKOcQdz/z8wa3SiKzXyPxF8QRPHSxNAo7owUEl/DECcYQZj/0oOQE8knzPf/wVAuZW/iUd06T9NXIjr36n6PzGyNrWo2/0/ERpMfD0Z/j88/dWi+CkVQPnTW7DKPwNAMS8PKOGnEEDUxeJ4hAAOQMHzabxVvhBAMzuh9sGoA0By79N9V//1Pz8BdV0wWu0/eGyw/Hsz3z8Z83QWUgMLQDRjwYCAnAVAcmhwtneTEECWkA/AaeMMQKnQxK09bgtAQ2tOMOvmBkBwt5NT0SX5P/OEr7mMmAFA0N6L+IUg8D+Y5caJZskGQOO9dM7A5gJA20R5F4mvBED3EHnQuG8JQJ7PwOaM6/E/fMPSUBLcGkBgmtrWlqQPQOz+l7qAmO4/8rT1TbGlCEA/GC5Zp6zWPyBeektEHq8/lHRA/0115z9I7H6jr4bcP05SJ3/2Ne4/2EcPHdis9j9LfKMfvejqP2SjrP6VzM4/BdAfS9LY7z8W+mgbEkXoP88qYm2v4wRAn3iGdqJCA0BmqktHxlr/Pzh05bmDLQRA1F71oYFeAUAWjvMHnRTiP6CznmxQUfQ/f/MIzJev+j848c1owVUZQHDLjHdywgNAhckaoIsY6z+6D+m4ADDlP1REiHyaNgNAOMnfA8vuyz+kSL8+DoK+P0HPITfwP/U/P6Lg53hpDUBSa1HFMq8GQPVDUqaLIfA/QXE53edx8z+afE9mxi4DQJrgYb2croE/qNqE4LUFzj9Y8vtlQSTwP/jwBePq5fY/CLLyK4yNwT8IcX8v2N/BP+oZDTSZWQFAIvYg4Ns23j9Ory7AJNCyP3DbDr0lxMM/NBe9rRvLC0BY16CD6EP6P8kgEc9EY+I/LPlmyzn/9D/oTlBMWUX3P8zRsh5QvhdAlEN4EMKm9j9Uso14/OzNPxx1v7/S09s/ONuU6DGdEUC+DpHeRqPZP6CKIIva1O4/cFshvsSTD0CQTybWZtr/PyjZFCFaWQ9A5BvNFc935z8c4UfZt53BP8QrXmxN0ps/ajPKgKFDvT+AUS1zC5MQQKQMMBNZ4e6/TMmYnRO8m0AYfgWs3oDcv3yMBE36uta/EActMf/r4j+KovmVABO/P0TIynNHoce/eIj1PiFpq78aVvEnBtuvvysJmwrUOsK/EhEOsgnTx7/P//uikSTIv0DRvTomzM2/bEdNcnwO0L+EO5FhhuXWvzo3VuttPxRA8tHSY8jO0L8I/x0I2UkgQA==";
        /// <summary>
        /// Encoded face data, decoded in Process as MeshFace values whose vertex indices are
        /// one-based.
        /// </summary>
        static readonly string tob = "BwAAAQAAAAAAAAADAP////8AAAAEAAAAAAAAAAYAAAAMdxpdga1AR++LZItyxkC7vkAYtFEDZM26v9vR8T8AAAkAAAADAAAAAwAAAAsAAAACAAAAAQAAAAEAAAADAAAABQAAAAkAAAACAAAAAQAAAAEAAAADAAAABAAAAAYAAAACAAAAAQAAAAAAAAADAAAAAwAAAAEAAAAHAAAABwAAAAQAAAAJAAAAAgAAAAEAAAAAR4mHJM6K0r/uMTvXoMAcwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAHiG+FFlV6cAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4DJ5/BTshz/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAODDbyrQ/5Sp4MNvKswYcD/4w28q/P/mPyV4mCys43D8gwtO+Az2QDSDC075T7aQNIMLTvmJ9dQwgwtO+eriCPIML0T1gw285aV4OPYMLT/m81Xs2gwtPuXez5TiDC0+4nGFLM4MLTrjVmoE5gwtO+ZXfSTiDC075TQe2NDjNz7sAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAPAzDaSpv20o8AyAP/mY5UDwAGr8LAiMP4jA8DcCABAAfx+r+i6JAMD3ouqTGZIAQI3IkOj+4gBAvZsKfp4PAEDCFrZoCzMAQFqXdJEvQwBAbqwtBqmfAED9MY+XsNoAQPeEq9s/egBAk25AS9fnP0A6/3yz4XMAQGACJg9o8QNAFdZzKTDdAkCkuF8TGIABQJ93zJOV+AFA0P/IBfIIBECrExpJBbsEQAQ4dvwdQAFAZjj5sUFrAEDIsbwkXTUCQO4JVh4V9vQ/KoEwTiUu9z+YZifziMj+P9G+cqTyef0/dAqqiR62CkBoRYwIXOHxP6L/Wq7Gx+0/TsBhkCiv7j/vH9kfo6XuPxUuQg9zzfg/+hyXU0GWzD+hcoZg+5gDQBeliEOjCAJA4fmxg8wKAkBzv51Fr4ALQBLQLmileApAeT3dAd8l6D/Umi6Khub8P9QbwCnFpgNAW0ThDAPF9T/WqL7LbVD9P2fAwCSvFQhAG3RauAGLIkAOHjgwAcXkP6aZt3+mVuU/6K2ra0YICkBu72HD9n36P6G1iUwDOyZAfrVqDmnbEMA+Ct2TM3gXwKRH1/OTPQLAEFDA/bEuFEDClJBasXgwQIIbxQnUN+u/pHHuZ/FCzD8PXgcDw/eQQBAlmrgovTZA0qhqCtSBAkBVNwwJZNbUPxHcMLKINRZAa+RxhIp+wj+ZMvfiZbImQPp2pn5W6ME/jyu1DqnTTsDGvlxbRaMwQA3HPU6hu4dAPnesNZqNDUDMl7SGCzHsP3RcFZGS7RtA5wcxLt79n78Iquh4L0gPQI4GRS6twQBAbgM1uNqPSECTGJ3EEn3ov4BfhsAxISZAX3iJVd02LEB2Mo2L2SAaP82GboG7G/Y/v2SR6n29MEAk03K3qULHP/JRJ98e3hFAQA1fokQ8tj8eB5gCyZAAQDhlrYSrGQxAp3FqEVAf/D/abE6RmZUXwFTVKLKTtxlArLJvj7dnPMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA2MA7icjC8D8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAN2CYdqb4aKfA8i/WVcitn08UZ7OWa4EHAAADAAAAAgAAAAMAAAAFAAAABAAAAAEAAAACAAAAAwAAAAAAAAAFAAAABgAAAA==";
        public PartTRfem() : base(
          new Nomen(
            "TRfemPart",
            "An example TRmesh input for the TRfem solver component",
            "TRfem",
            "Primitives",
            0,
            Rank.Params
          )
        )
        { 
        }

        /// <summary>
        /// Reader constructor that hands the stored state to the base Component; the component
        /// keeps no fields of its own besides the two static strings.
        /// </summary>
        public PartTRfem(IReader reader) : base(reader) 
        { 
        }

        /// <summary>
        /// Left empty, so the output depends only on the embedded strings.
        /// </summary>
        protected override void AddInputs(InputAdder i)
        {
            
        }

        protected override void AddOutputs(OutputAdder o) 
        {
            // Index 0 here must match the SetItem(0, ...) call at the end of Process.
            o.AddMesh("TRmesh", "TRmesh", "Constructed TRmesh", Access.Item);
        }

        /// <summary>
        /// The icon comes from the resource named "Part" in this assembly.
        /// </summary>
        protected override IIcon IconInternal => AbstractIcon.FromResource("Part", Assembly.GetExecutingAssembly());
       

        protected override void Process(IDataAccess a) 
        {
            var verts = cob.FromBase64<Point3f>();
            var faces = tob.FromBase64<MeshFace>();

            var fi = faces.SelectMany(f => new[]{f.A,f.B,f.C,f.D});
            var fi_min = fi.Min();
            var fi_max = fi.Max();

            var face_types = new int[faces.Length];

            
            var m = new Mesh();
            m.Vertices.AddVertices(verts);
            // Decoded face indices count from one, so each corner is shifted down by one to index
            // into Vertices; a face (1,2,3,3) becomes (0,1,2,2).
            m.Faces.AddFaces(faces.Select(f=>new MeshFace(f.A-1,f.B-1,f.C-1,f.D-1)));


            // An invalid mesh stops the solve with an exception whose message is Rhino's
            // validation log.
            if (!m.IsValidWithLog(out var log))
            {
                throw new Exception(log);
            }

            // The bounding box and Y extent are taken before the scale below, so both thresholds
            // use unscaled coordinates.
            var bb = m.GetBoundingBox(false);
            var ywidth = bb.Max.Y - bb.Min.Y;

            // Vertices within ywidth/500 of the lowest Y; for Y spanning 0 to 10 the cut-off is
            // 0.02, so only vertices with Y below 0.02 qualify.
            var selected = Enumerable
                .Range(0,m.Vertices.Count)
                .Where(i=>m.Vertices[i].Y<(bb.Min.Y+ywidth/500))
                ;

            // The mirror test at the top: with Y spanning 0 to 10, vertices with Y above 9.98
            // qualify. Both queries are lazy and read m.Vertices whenever they are enumerated.
            var fixedv = Enumerable
                .Range(0,m.Vertices.Count)
                .Where(i=>m.Vertices[i].Y>bb.Max.Y-ywidth/500);
            // The top set is passed first and the bottom set second.
            m.SetVertexColors(fixedv, selected,true);
                
            // new Point3d() is the origin, so (0.5, 1, 0) moves to (50, 100, 0).
            var xfrm = Transform.Scale(new Point3d(),100);
            m.Transform(xfrm);
      
            a.SetItem(0, m);
            // Adds an Atom built from 0 and this type's name, "PartTRfem", on every solve.
            Atoms.atoms.Add(new Atom(0, this.GetType().Name));
        }
    }
}
